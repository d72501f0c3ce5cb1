/*
 * Refers to a Material by a library key when one exists, otherwise by its name, so the reference
 * can be stored and later resolved back. ApplyTo resolves it and swaps one renderer slot.
 */
using System;
using UnityEngine;

namespace VallaNo.Runtime
{
[Serializable]
public class SerializableMaterialRef
{
    [SerializeField] private string guid;
    [SerializeField] private string labelOrName; // fallback

    public SerializableMaterialRef() { }

    public SerializableMaterialRef(Material mat)
    {
        // A key takes priority; when a key is stored, the name is left null.
        if (mat && GlobalReferenceLibrary.TryGetGuid(mat, out var g) && !string.IsNullOrEmpty(g))
        { guid = g; return; }

        // fallback: store a name for name-based resolution
        labelOrName = mat ? mat.name : null;
    }

    /// <summary>
    /// Lookup order: the library key, then a label or asset-name match in the library, then
    /// Resources.Load by the same name; it returns null if all three fail.
    /// </summary>
    public Material Resolve()
    {
        Material m = null;

        if (!string.IsNullOrEmpty(guid))
            m = GlobalReferenceLibrary.GetAssetFromEntries(guid) as Material;

        if (!m && !string.IsNullOrEmpty(labelOrName))
        {
            m = GlobalReferenceLibrary.FindByLabel(labelOrName) as Material
             ?? Resources.Load<Material>(labelOrName);
        }
        return m;
    }

    public void ApplyTo(Renderer r, int slot = 0)
    {
        if (!r) return;
        var m = Resolve(); if (!m) return;
        // sharedMaterials returns a copy of the array, so the edited array must be assigned back;
        // an out-of-range slot leaves the renderer unchanged.
        var arr = r.sharedMaterials;
        if (slot < 0 || slot >= arr.Length) return;
        arr[slot] = m; r.sharedMaterials = arr; // shared materials, no per-instance copy
    }
}
}
