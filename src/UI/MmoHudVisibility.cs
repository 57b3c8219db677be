/*
 * Hides and restores HUD objects owned by another assembly, found through static fields on a few
 * named types. The constructor collects every such field whose type is a GameObject or a
 * Component. SetHidden(true) records each target's own active state once, then deactivates the
 * targets. SetHidden(false) or Dispose puts the recorded states back and clears them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AlreLio.UI
{
    internal sealed class MmoHudVisibility : IDisposable
    {
        /// <summary>
        /// True while hiding is in effect; it makes a restore without a prior hide do nothing.
        /// </summary>
        private bool _hidden;
        private readonly List<FieldInfo> _fields = new List<FieldInfo>();
        /// <summary>
        /// Keyed by object so each one is recorded once, keeping its state from before the first
        /// hide.
        /// </summary>
        private readonly Dictionary<GameObject, bool> _previous = new Dictionary<GameObject, bool>();
        public MmoHudVisibility(Assembly assembly)
        {
            foreach (string typeName in new[] { "EpicMMOSystem.MyUI", "EpicMMOSystem.view", "EpicMMOSystem.View" })
            {
                Type type = assembly.GetType(typeName);
                if (type == null) continue;
                string[] fieldNames = typeName.EndsWith("MyUI") ? new[] { "expPanelRoot", "expPanelBackground" } : new[] { "Active", "HUD", "hud" };
                foreach (string fieldName in fieldNames)
                {
                    var field = type.GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null && (typeof(GameObject).IsAssignableFrom(field.FieldType) || typeof(Component).IsAssignableFrom(field.FieldType)))
                        _fields.Add(field);
                }
            }
        }
        public void SetHidden(bool hidden, GameObject protectedCanvas, bool refresh = false)
        {
            if (!hidden)
            {
                if (!_hidden) return;
                foreach (var pair in _previous)
                    if (pair.Key != null) pair.Key.SetActive(pair.Value);
                _previous.Clear();
                _hidden = false;
                return;
            }
            // Fields are reread only on the first hide or when refresh is set, which picks up
            // objects created since.
            if (!_hidden || refresh)
            {
                foreach (FieldInfo field in _fields)
                {
                    object value = field.GetValue(null);
                    GameObject go = value as GameObject ?? (value as Component)?.gameObject;
                    if (go == null) continue;
                    // IsChildOf is also true for the object itself, so this skips the protected
                    // canvas and any ancestor whose deactivation would hide it too.
                    if (protectedCanvas != null && protectedCanvas.transform.IsChildOf(go.transform)) continue;
                    if (!_previous.ContainsKey(go)) _previous.Add(go, go.activeSelf);
                }
            }
            _hidden = true;
            // Runs on every hide call, so a target re-enabled elsewhere is switched off again.
            foreach (var pair in _previous)
                if (pair.Key != null && pair.Key.activeSelf) pair.Key.SetActive(false);
        }
        public void Dispose() { SetHidden(false, null); }
    }
}
