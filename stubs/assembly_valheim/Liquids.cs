/*
 * Stand-in for the game's liquids (assembly_valheim): LiquidType, IWaterInteractable, IMonoUpdater,
 * LiquidVolume (a tar or water pool on a square grid of (width+1)^2 ground heights and liquid
 * depths, row-major j*(width+1)+i, grid centre = transform.position; the owner lets the liquid
 * level out between neighbouring cells at a speed set by m_viscocity, and saves the depths in its
 * ZDO; a changed ZDO revision is loaded back), LiquidSurface (tells the characters in it the
 * surface height), Floating (with no physics simulation, an awake body that has a liquid level is
 * put on that level and then lies still, asleep as the engine lets a body at rest sleep; a
 * sleeping one stays where it is until something wakes it) and ZoneSystem (flat ground at
 * m_groundHeight, sea at m_waterLevel).
 * Stand-in only: LiquidVolume.CreateTarPit builds a pit with its ZNetView and child LiquidSurface;
 * ZoneSystem.m_groundHeight.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public enum LiquidType
{
    Water = 0,
    Tar = 1,
    All = 10
}

/// <summary>Something a liquid surface lifts or slows: it is told the level of the liquid it is in.</summary>
public interface IWaterInteractable
{
    void SetLiquidLevel(float level, LiquidType type, Component liquidObj);
    Transform GetTransform();
    int Increment(LiquidType type);
    int Decrement(LiquidType type);
}

/// <summary>An object the game updates from its own lists rather than by Unity messages.</summary>
public interface IMonoUpdater
{
}

/// <summary>A pool of tar or water over a grid of depths.</summary>
public class LiquidVolume : MonoBehaviour
{
    private const float FlowSpeed = 2f;
    private const float SaveInterval = 1f;

    private static readonly List<LiquidVolume> s_instances = new List<LiquidVolume>();

    public int m_width = 32;
    public float m_scale = 1f;
    public float m_maxDepth = 10f;
    public LiquidType m_liquidType = LiquidType.Tar;
    public float m_viscocity = 1f;

    /// <summary>Stand-in only: the depth every grid point starts with when no saved data exists.</summary>
    public float m_initialDepth = 1f;

    private List<float> m_heights;
    private List<float> m_depths;
    private bool m_haveHeights;
    private bool m_needsSaving;
    private float m_timeToSave;
    private ZNetView m_nview;
    private uint m_lastDataRevision = uint.MaxValue;
    private bool m_dirty = true;
    private Mutex m_meshDataLock = new Mutex();
    private float[] m_flow;
    private int m_meshUpdates;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        s_instances.Add(this);
        int n = (m_width + 1) * (m_width + 1);
        m_meshDataLock.WaitOne();
        try
        {
            if (m_depths == null || m_depths.Count != n)
            {
                m_depths = new List<float>(n);
                for (int i = 0; i < n; i++) m_depths.Add(Mathf.Max(0f, m_initialDepth));
            }
            if (m_heights == null || m_heights.Count != n)
            {
                m_heights = new List<float>(n);
                for (int i = 0; i < n; i++) m_heights.Add(0f);
            }
            m_haveHeights = true;
        }
        finally
        {
            m_meshDataLock.ReleaseMutex();
        }
        if (m_nview != null && m_nview.IsValid()) CheckLoad();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float dt = Time.deltaTime;
        CheckLoad();
        if (m_nview.IsOwner())
        {
            UpdateSimulation(dt);
            CheckSave(dt);
        }
        if (m_dirty)
        {
            m_dirty = false;
            m_meshUpdates++;
        }
    }

    public LiquidType GetLiquidType() => m_liquidType;

    /// <summary>World height of the liquid surface above p (bilinear over the grid, clamped to its edge).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSurface(Vector3 p)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        float gx = Mathf.Clamp((p.x - (c.x - half)) / m_scale, 0f, m_width);
        float gy = Mathf.Clamp((p.z - (c.z - half)) / m_scale, 0f, m_width);
        int i = Mathf.Min((int)gx, m_width - 1);
        int j = Mathf.Min((int)gy, m_width - 1);
        float fx = gx - i;
        float fy = gy - j;
        int stride = m_width + 1;
        m_meshDataLock.WaitOne();
        try
        {
            float a = Mathf.Lerp(Level(j * stride + i), Level(j * stride + i + 1), fx);
            float b = Mathf.Lerp(Level((j + 1) * stride + i), Level((j + 1) * stride + i + 1), fx);
            return c.y + Mathf.Lerp(a, b, fy);
        }
        finally
        {
            m_meshDataLock.ReleaseMutex();
        }
    }

    private float Level(int index) => m_heights[index] + m_depths[index];

    /// <summary>Liquid volume held (sum of depths times cell area).</summary>
    public float GetTotalVolume()
    {
        float sum = 0f;
        m_meshDataLock.WaitOne();
        try
        {
            foreach (float d in m_depths) sum += d;
        }
        finally
        {
            m_meshDataLock.ReleaseMutex();
        }
        return sum * m_scale * m_scale;
    }

    /// <summary>Stand-in only: how many times the surface mesh was rebuilt (after a change of depths).</summary>
    public int GetMeshUpdateCount() => m_meshUpdates;

    /// <summary>
    /// Liquid flows from each grid point to its four neighbours toward the lower level; the share
    /// moved per frame grows with dt and m_viscocity, and a point never gives more than it holds.
    /// </summary>
    private void UpdateSimulation(float dt)
    {
        float k = Mathf.Clamp01(dt * m_viscocity * FlowSpeed) * 0.25f;
        if (k <= 0f) return;
        int stride = m_width + 1;
        int n = stride * stride;
        float moved = 0f;
        m_meshDataLock.WaitOne();
        try
        {
            if (m_flow == null || m_flow.Length != n) m_flow = new float[n];
            System.Array.Clear(m_flow, 0, n);
            for (int j = 0; j <= m_width; j++)
            {
                for (int i = 0; i <= m_width; i++)
                {
                    int a = j * stride + i;
                    if (i < m_width) moved += Flow(a, a + 1, k);
                    if (j < m_width) moved += Flow(a, a + stride, k);
                }
            }
            if (moved > 1e-4f)
            {
                for (int a = 0; a < n; a++) m_depths[a] = Mathf.Max(0f, m_depths[a] + m_flow[a]);
            }
        }
        finally
        {
            m_meshDataLock.ReleaseMutex();
        }
        if (moved > 1e-4f)
        {
            m_dirty = true;
            m_needsSaving = true;
        }
    }

    private float Flow(int a, int b, float k)
    {
        float diff = Level(a) - Level(b);
        if (diff > 0f)
        {
            float f = Mathf.Min(diff * k, m_depths[a] * 0.25f);
            m_flow[a] -= f;
            m_flow[b] += f;
            return f;
        }
        else
        {
            float f = Mathf.Min(-diff * k, m_depths[b] * 0.25f);
            m_flow[b] -= f;
            m_flow[a] += f;
            return f;
        }
    }

    private void CheckSave(float dt)
    {
        m_timeToSave -= dt;
        if (!m_needsSaving || m_timeToSave > 0f) return;
        m_timeToSave = SaveInterval;
        m_needsSaving = false;
        SaveData();
    }

    private void SaveData()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_width);
        m_meshDataLock.WaitOne();
        try
        {
            foreach (float d in m_depths) pkg.Write(d);
        }
        finally
        {
            m_meshDataLock.ReleaseMutex();
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("LiquidData", pkg.GetArray());
        m_lastDataRevision = zdo.DataRevision;
    }

    private void CheckLoad()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo == null || zdo.DataRevision == m_lastDataRevision) return;
        m_lastDataRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray("LiquidData");
        if (data == null) return;
        ZPackage pkg = new ZPackage(data);
        int version = pkg.ReadInt();
        int width = pkg.ReadInt();
        if (version != 1 || width != m_width) return;
        m_meshDataLock.WaitOne();
        try
        {
            for (int i = 0; i < m_depths.Count; i++) m_depths[i] = pkg.ReadSingle();
        }
        finally
        {
            m_meshDataLock.ReleaseMutex();
        }
        m_dirty = true;
    }

    /// <summary>
    /// Stand-in only: makes a pool named name at position (the grid centre): a ZNetView (with a
    /// locally owned ZDO), this LiquidVolume (width x width cells of scale m, every depth = depth,
    /// ground heights 0, viscosity 1) and a child "LiquidSurface" with a thin trigger BoxCollider
    /// (the surface sheet) at the starting surface height.
    /// Its Awake runs when it is made, so make it after the plug-ins' patches are in.
    /// </summary>
    public static LiquidVolume CreateTarPit(Vector3 position, int width = 16, float scale = 1f, float depth = 1f,
        LiquidType type = LiquidType.Tar, string name = "TarPit")
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>().m_persistent = true;
        LiquidVolume v = go.AddComponent<LiquidVolume>();
        v.m_width = width;
        v.m_scale = scale;
        v.m_initialDepth = depth;
        v.m_liquidType = type;
        v.m_viscocity = 1f;
        GameObject surface = new GameObject("LiquidSurface");
        surface.transform.SetParent(go.transform, false);
        BoxCollider box = surface.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, depth, 0f);
        box.size = new Vector3(width * scale, 0.1f, width * scale);
        surface.AddComponent<LiquidSurface>();
        go.SetActive(true);
        return v;
    }
}

/// <summary>The trigger sheet of a pool: keeps who is in the liquid and tells them its level.</summary>
public class LiquidSurface : MonoBehaviour
{
    private LiquidVolume m_liquid;
    private readonly List<IWaterInteractable> m_inWater = new List<IWaterInteractable>();

    private void Awake()
    {
        m_liquid = GetComponentInParent<LiquidVolume>();
    }

    private void FixedUpdate()
    {
        UpdateFloaters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFloaters()
    {
        if (m_liquid == null || m_inWater.Count == 0) return;
        LiquidType type = m_liquid.GetLiquidType();
        for (int i = m_inWater.Count - 1; i >= 0; i--)
        {
            IWaterInteractable w = m_inWater[i];
            Transform t = w != null && !(w is Object o && o == null) ? w.GetTransform() : null;
            if (t == null)
            {
                m_inWater.RemoveAt(i);
                continue;
            }
            w.SetLiquidLevel(m_liquid.GetSurface(t.position), type, this);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider collider)
    {
        Rigidbody rb = collider != null ? collider.attachedRigidbody : null;
        IWaterInteractable w = rb != null ? rb.GetComponent<IWaterInteractable>() : null;
        if (w == null || m_liquid == null) return;
        w.Increment(m_liquid.GetLiquidType());
        if (!m_inWater.Contains(w)) m_inWater.Add(w);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerExit(Collider collider)
    {
        Rigidbody rb = collider != null ? collider.attachedRigidbody : null;
        IWaterInteractable w = rb != null ? rb.GetComponent<IWaterInteractable>() : null;
        if (w == null || m_liquid == null) return;
        if (w.Decrement(m_liquid.GetLiquidType()) == 0) w.SetLiquidLevel(-10000f, m_liquid.GetLiquidType(), this);
        m_inWater.Remove(w);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_liquid != null)
        {
            LiquidType type = m_liquid.GetLiquidType();
            foreach (IWaterInteractable w in m_inWater)
                if (w != null && w.Decrement(type) == 0) w.SetLiquidLevel(-10000f, type, this);
        }
        m_inWater.Clear();
    }
}

/// <summary>An item body that floats in liquid; the game keeps them in Instances.</summary>
public class Floating : MonoBehaviour, IWaterInteractable, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public float m_waterLevelOffset;

    private float m_waterLevel = -10000f;
    private float m_tarLevel = -10000f;
    private int[] m_liquids = new int[2];
    private Rigidbody m_body;

    private void Awake() => m_body = GetComponent<Rigidbody>();
    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    public void CustomFixedUpdate(float deltaTime)
    {
        float level = Mathf.Max(m_waterLevel, m_tarLevel) + m_waterLevelOffset;
        if (m_body == null || m_body.isKinematic || m_body.IsSleeping() || !HaveLiquidLevel()) return;
        Vector3 p = transform.position;
        transform.position = new Vector3(p.x, level, p.z);
        m_body.Sleep();
    }

    public bool HaveLiquidLevel() => m_waterLevel > -10000f || m_tarLevel > -10000f;

    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Water) m_waterLevel = level;
        else if (type == LiquidType.Tar) m_tarLevel = level;
    }

    public Transform GetTransform() => transform;

    public int Increment(LiquidType type) => ++m_liquids[(int)type];
    public int Decrement(LiquidType type) => --m_liquids[(int)type];
}

/// <summary>The world's terrain and sea: flat ground here.</summary>
public class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem m_instance;

    public float m_waterLevel = 30f;

    /// <summary>Stand-in only: the height of the flat ground everywhere.</summary>
    public float m_groundHeight;

    public static ZoneSystem instance => m_instance;

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}
