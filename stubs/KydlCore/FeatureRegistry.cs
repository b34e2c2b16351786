/*
 * Stand-in for KydlCore's feature system (KydlCore.Core), from ModInstaller and the mod's
 * feature: an IFeature has an id, says whether it should be on, and starts and stops. A
 * FeatureRegistry holds features by id: Add, Refresh (starts the enabled ones that are not
 * running and stops the running ones no longer enabled), StopAll and IsRunning.
 * Each call answers with a FeatureResponse: Success, PartialFailure (some steps failed) or Failure
 * (every step failed), with the reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KydlCore.Core
{
    public interface IFeature
    {
        string Id { get; }
        bool IsEnabled();
        bool Start();
        bool Stop();
    }

    public enum ResponseStatus
    {
        Success,
        PartialFailure,
        Failure,
    }

    public sealed class FeatureResponse
    {
        public FeatureResponse(ResponseStatus status, string reason)
        {
            Status = status;
            Reason = reason ?? "";
        }

        public ResponseStatus Status { get; }
        public string Reason { get; }
        public bool IsSuccess => Status == ResponseStatus.Success;

        public override string ToString() => Reason.Length > 0 ? Status + ": " + Reason : Status.ToString();
    }

    public sealed class FeatureRegistry
    {
        private readonly Action<string> _log;
        private readonly List<IFeature> _features = new List<IFeature>();
        private readonly HashSet<string> _running = new HashSet<string>();

        public FeatureRegistry(Action<string> log = null)
        {
            _log = log;
        }

        public bool IsRunning(string id) => id != null && _running.Contains(id);

        public FeatureResponse Add(IFeature feature)
        {
            if (feature == null) return Fail("no feature given");
            if (string.IsNullOrEmpty(feature.Id)) return Fail("a feature has no id");
            if (Find(feature.Id) != null) return Fail("feature '" + feature.Id + "' is already registered");
            _features.Add(feature);
            Log("feature '" + feature.Id + "' added");
            return new FeatureResponse(ResponseStatus.Success, "feature '" + feature.Id + "' added");
        }

        public FeatureResponse Refresh()
        {
            List<string> steps = new List<string>();
            foreach (IFeature f in _features.ToList())
            {
                bool enabled;
                try { enabled = f.IsEnabled(); }
                catch (Exception e)
                {
                    steps.Add("feature '" + f.Id + "' could not say whether it is enabled: " + e.Message);
                    continue;
                }
                if (enabled && !IsRunning(f.Id)) steps.Add(StartOne(f));
                else if (!enabled && IsRunning(f.Id)) steps.Add(StopOne(f));
                else steps.Add(null);
            }
            return Combine(steps, "refreshed");
        }

        public FeatureResponse StopAll()
        {
            List<string> steps = new List<string>();
            foreach (IFeature f in _features.ToList())
                if (IsRunning(f.Id)) steps.Add(StopOne(f));
            return Combine(steps, "stopped");
        }

        /// <summary>Starts one feature; returns null on success or the reason it failed.</summary>
        private string StartOne(IFeature f)
        {
            try
            {
                if (!f.Start()) return "feature '" + f.Id + "' did not start";
            }
            catch (Exception e) { return "feature '" + f.Id + "' failed to start: " + e.Message; }
            _running.Add(f.Id);
            Log("feature '" + f.Id + "' started");
            return null;
        }

        private string StopOne(IFeature f)
        {
            try
            {
                if (!f.Stop()) return "feature '" + f.Id + "' did not stop";
            }
            catch (Exception e) { return "feature '" + f.Id + "' failed to stop: " + e.Message; }
            _running.Remove(f.Id);
            Log("feature '" + f.Id + "' stopped");
            return null;
        }

        private FeatureResponse Combine(IList<string> steps, string verb)
        {
            List<string> failed = steps.Where(s => s != null).ToList();
            int running = _running.Count;
            if (failed.Count == 0)
                return new FeatureResponse(ResponseStatus.Success, verb + ": " + _features.Count + " feature(s), " + running + " running");
            ResponseStatus status = failed.Count == steps.Count ? ResponseStatus.Failure : ResponseStatus.PartialFailure;
            FeatureResponse r = new FeatureResponse(status, string.Join("; ", failed));
            Log(r.ToString());
            return r;
        }

        private IFeature Find(string id) => id == null ? null : _features.FirstOrDefault(f => f.Id == id);

        private FeatureResponse Fail(string reason)
        {
            Log(reason);
            return new FeatureResponse(ResponseStatus.Failure, reason);
        }

        private void Log(string line)
        {
            _log?.Invoke("FeatureRegistry: " + line);
        }
    }
}
