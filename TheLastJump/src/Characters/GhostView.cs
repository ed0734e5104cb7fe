/*
 * Holds one Rig for each of twelve slots, recording the bound courier transform, its active outfit
 * and contact shadow, and whether it is ghosted. Show rebinds when the courier object changes or
 * its outfit goes inactive. It then restores the slot's normal surface, or swaps every active
 * skinned part to a per-slot copy of the ghost template that carries the wearer's palette texture
 * and hides the contact shadow. Dispose restores each ghosted rig and destroys the copies it made.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheLastJump.Characters
{
    /// <summary>Presentation-only translucency for couriers shown as ghosts. Owns its materials;
    /// the shared ghost surface is never mutated.</summary>
    internal sealed class GhostView : IDisposable
    {
        static readonly int Palette = Shader.PropertyToID("_BaseMap");
        readonly Material _template;
        readonly Material[] _surfaces = new Material[12];
        readonly Rig[] _rigs = new Rig[12];
        readonly List<CourierColours> _models = new List<CourierColours>(2);
        readonly List<SkinnedMeshRenderer> _parts = new List<SkinnedMeshRenderer>(4);
        bool _disposed;

        internal GhostView(Material ghostTemplate)
        {
            // Unity's bool conversion also rejects a destroyed material.
            if (!ghostTemplate) throw new ArgumentNullException(nameof(ghostTemplate));
            _template = ghostTemplate;
        }

        internal void Show(int slot, Transform courier, bool ghost)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(GhostView));
            if ((uint)slot >= (uint)_rigs.Length) throw new ArgumentOutOfRangeException(nameof(slot));
            // Rig is a struct, so the ref writes the changes below straight into the array.
            ref var rig = ref _rigs[slot];
            // An absent or inactive courier puts its outfit back and empties the slot.
            if (courier == null || !courier.gameObject.activeInHierarchy)
            {
                rig.Restore(slot);
                rig = default;
                return;
            }
            // A fresh binding starts with Ghost false, so a ghost request is applied below.
            if (rig.Root != courier || rig.Outfit == null || !rig.Outfit.gameObject.activeInHierarchy)
            {
                rig.Restore(slot);
                rig = Bind(slot, courier);
            }
            if (rig.Ghost == ghost) return;
            if (!ghost)
            {
                rig.Restore(slot);
                return;
            }
            // Passing false skips inactive children; the reused list avoids an allocation per
            // call.
            rig.Outfit.GetComponentsInChildren(false, _parts);
            if (_parts.Count == 0) throw new InvalidOperationException("The courier has no skinned parts.");
            // The copy is made the first time a slot ghosts and reused for that slot until
            // Dispose.
            if (_surfaces[slot] == null)
            {
                // Each slot's ghost surface keeps the palette texture its wearer had.
                var palette = _parts[0].sharedMaterial.GetTexture(Palette);
                var surface = new Material(_template) { name = $"Ghost {slot + 1}" };
                surface.SetTexture(Palette, palette);
                _surfaces[slot] = surface;
            }
            foreach (var part in _parts) part.sharedMaterial = _surfaces[slot];
            _parts.Clear();
            // Ghosts cast no contact shadow.
            if (rig.Contact != null) rig.Contact.gameObject.SetActive(false);
            rig.Ghost = true;
        }

        /// <summary>
        /// Every CourierColours under the courier, active or not, wears the slot and has its shadow
        /// shown again; the last active one becomes the outfit. Clearing older entries keeps one
        /// courier from being held by two slots.
        /// </summary>
        Rig Bind(int slot, Transform courier)
        {
            // A courier object can move between slots; drop any older binding to it.
            for (int i = 0; i < _rigs.Length; i++)
                if (_rigs[i].Root == courier) _rigs[i] = default;
            var rig = new Rig { Root = courier };
            courier.GetComponentsInChildren(true, _models);
            foreach (var model in _models)
            {
                model.Wear(slot);
                var contact = model.GetComponentInChildren<FootShadow>(true);
                if (contact != null) contact.gameObject.SetActive(true);
                if (model.gameObject.activeInHierarchy)
                {
                    rig.Outfit = model;
                    rig.Contact = contact;
                }
            }
            _models.Clear();
            if (rig.Outfit == null) throw new InvalidOperationException("A visible courier needs an active outfit.");
            return rig;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Each rig is restored before its surface copy is destroyed, so no part keeps pointing
            // at a destroyed material.
            for (int i = 0; i < _rigs.Length; i++)
            {
                _rigs[i].Restore(i);
                _rigs[i] = default;
                if (_surfaces[i] != null) UnityEngine.Object.Destroy(_surfaces[i]);
            }
        }

        struct Rig
        {
            public Transform Root;
            public CourierColours Outfit;
            public FootShadow Contact;
            public bool Ghost;

            /// <summary>
            /// Does nothing unless ghosted; otherwise rewears the slot's normal surface and shows
            /// the shadow again.
            /// </summary>
            public void Restore(int slot)
            {
                if (!Ghost) return;
                if (Outfit != null) Outfit.Wear(slot);
                if (Contact != null) Contact.gameObject.SetActive(true);
                Ghost = false;
            }
        }
    }
}
