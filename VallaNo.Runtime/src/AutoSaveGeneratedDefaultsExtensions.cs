using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace VallaNo.Runtime
{
    /// <summary>
    /// 遊戲中執行期產生的 GameObject，補上「預設欄位」為可存取狀態。
    /// 規則：
    /// - 優先處理常見內建（Transform/Renderer/Collider/MeshFilter）
    /// - 其他元件：
    ///     1) 先用 ReflectionPathCache.GetAllPaths(component) 取得完整路徑清單
    ///     2) 擷取第一段做為 root 候選
    ///     3) 轉正常化名稱（m_→property）
    ///     4) 只要是可寫的 property 或 field 就直接標記
    /// - 會記錄一個 AutoSaveGeneratedTag 以便日後辨識或批次清理
    /// </summary>
    public static class AutoSaveGeneratedDefaultsExtensions
    {
        const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // 一些永遠不想標記的 root（避免把函式或唯讀屬性當成欄位）。
        static readonly HashSet<string> SkipRoots = new HashSet<string>(StringComparer.Ordinal)
        {
            "transform", "gameObject", "tag", "name", "hideFlags",
            "worldToLocalMatrix", "localToWorldMatrix", "isVisible",
            "bounds", "root", "parent", "childCount",
            // material 衍生屬性大多是唯讀或需要 instancing，我們只標 materials 即可
            "sharedMaterial","sharedMaterials"
        };

        /// <summary>
        /// 為指定物件上的「所有元件」自動標記「追蹤所有預設欄位」。
        /// 可在任何時點呼叫（例如 Runtime 生成、Resources.Load 後、Addressables 載入後）。
        /// maxRootsPerComponent：每個元件最多標記幾個候選 root，避免極端大型類別過度開銷。
        /// </summary>
        public static void AdoptGeneratedDefaults(this AutoSaveComponents mgr, GameObject go, int maxRootsPerComponent = 16)
        {
            // A destroyed Unity object compares as false here, so a destroyed manager or object is
            // skipped as well as null.
            if (!mgr || !go) return;

            // 標記一個 tag 以便後續查詢/清理
            if (!go.GetComponent<AutoSaveGeneratedTag>())
                go.AddComponent<AutoSaveGeneratedTag>();

            // Includes Transform and any missing-script slots, which come back null and are
            // skipped below.
            var comps = go.GetComponents<Component>();

            // 先把本次用到的反射快取暖機
            ReflectionPathCache.Warm(comps);

            // Built-in types are matched before the reflection path and each ends with continue,
            // so only the listed members are marked for them.
            for (int k = 0; k < comps.Length; k++)
            {
                var comp = comps[k];
                if (!comp) continue;
                // The saver only sees components the manager lists, so each one is registered.
                mgr.RegisterComponent(comp);

                var t = comp.GetType();

                //--- 內建型別：手動補強，確保都能被捕捉 ---
                if (comp is Transform tr)
                {
                    mgr.SetPropertySaved(tr, nameof(Transform.localPosition), true);
                    mgr.SetPropertySaved(tr, nameof(Transform.localRotation), true);
                    mgr.SetPropertySaved(tr, nameof(Transform.localScale), true);

                    // Only local values are marked, so a reparented object keeps its offsets
                    // relative to the new parent.
                    continue;
                }

                if (comp is Renderer rend)
                {
                    // 材質（標 materials 即可）
                    mgr.SetPropertySaved(rend, "materials", true);

                    // 一些常用開關
                    mgr.SetPropertySaved(rend, nameof(Renderer.enabled), true);
                    continue;
                }

                if (comp is MeshFilter mf)
                {
                    // Reading mesh in play mode gives the filter its own mesh instance; only the
                    // member name is passed here, not read.
                    mgr.SetPropertySaved(mf, nameof(MeshFilter.mesh), true);
                    continue;
                }

                if (comp is Collider col)
                {
                    mgr.SetPropertySaved(col, nameof(Collider.enabled), true);

                    // BoxCollider/SphereCollider/CapsuleCollider 等常見屬性
                    TrySetIfWritable(mgr, col, "center");
                    // These names exist only on some collider subtypes; lookup failing on the rest
                    // just returns false.
                    TrySetIfWritable(mgr, col, "size");
                    TrySetIfWritable(mgr, col, "radius");
                    TrySetIfWritable(mgr, col, "height");
                    TrySetIfWritable(mgr, col, "isTrigger");
                    continue;
                }

                //--- 一般類別：用反射路徑推斷 root，再做一次健康檢查後標記 ---
                var paths = ReflectionPathCache.GetAllPaths(comp);
                if (paths == null || paths.Length == 0) continue;

                int marked = 0;
                var seenRoots = new HashSet<string>(StringComparer.Ordinal);
                // The cap counts only roots that were actually marked; skipped or unwritable paths
                // do not use it up. Several paths sharing one root mark and count it once.
                for (int i = 0; i < paths.Length && marked < maxRootsPerComponent; i++)
                {
                    var p = paths[i];
                    if (string.IsNullOrEmpty(p)) continue;
                    if (p.StartsWith("__", StringComparison.Ordinal)) continue; // 以 __ 開頭的內部標記，略過

                    var root = RootOf(p);
                    // 先把 Unity 慣用的內部序列化名正常化（m_ → property）
                    root = CanonicalizeRoot(t, root);
                    if (string.IsNullOrEmpty(root)) continue;
                    if (SkipRoots.Contains(root)) continue;
                    if (!seenRoots.Add(root)) continue;

                    // 先嘗試 property；不行就 field
                    if (TrySetIfWritable(mgr, comp, root))
                        marked++;
                }
            }
        }

        // 取得第一段 root（遇到 '.' 或 '[' 視為根的終止）
        static string RootOf(string path)
        {
            // Example: "a.b[2]" gives d=1, b=3, cut=1, root "a"; a path starting with '.' or '['
            // (cut 0) or with neither (cut -1) is returned whole.
            int d = path.IndexOf('.');
            int b = path.IndexOf('[');
            int cut = (d < 0) ? b : (b < 0) ? d : Math.Min(d, b);
            return (cut > 0) ? path.Substring(0, cut) : path;
        }

        // 針對 root 做一些安全檢查：屬性需可寫、欄位需非 readonly（init）
        static bool TrySetIfWritable(AutoSaveComponents mgr, Component c, string root)
        {
            var type = c.GetType();

            // 1) 先找 Property
            var prop = type.GetProperty(root, Flags);
            // A get-only property is not accepted; the lookup falls back to a field of the same
            // name.
            if (prop != null && prop.CanWrite)
            {
                mgr.SetPropertySaved(c, root, true);
                return true;
            }

            // 2) 再找 Field（排除 readonly / init）
            var fld = type.GetField(root, Flags);
            // Consts and readonly fields cannot be written back on load, so they are rejected.
            if (fld != null && !fld.IsInitOnly && !fld.IsLiteral)
            {
                mgr.SetFieldSaved(c, root, true);
                return true;
            }

            return false; // 不可寫或不存在就略過
        }

        // 針對常見的 Unity 慣用名稱做正規化（例如 renderer 的 material/sharedMaterial → materials）
        static string CanonicalizeRoot(Type compType, string root)
        {
            if (string.IsNullOrEmpty(root)) return root;

            // Renderer 系列：material / sharedMaterial → materials
            if (typeof(Renderer).IsAssignableFrom(compType))
            {
                // Both names collapse to the one root already marked for Renderer, so a material
                // list is never tracked under two names.
                if (root == "material" || root == "sharedMaterial")
                    return "materials";
                if (root == "materials" || root == "sharedMaterials")
                    return "materials";
            }

            // MeshFilter：sharedMesh → mesh
            if (compType == typeof(MeshFilter) && root == "sharedMesh")
                return "mesh";

            // MeshCollider：sharedMesh → mesh
            if (typeof(MeshCollider).IsAssignableFrom(compType) && root == "sharedMesh")
                return "mesh";

            // 如果路徑是 m_XXXX 形式，就用 ReflectionPathUtility 轉回 public property 名稱
            if (root.StartsWith("m_", StringComparison.Ordinal))
                return ReflectionPathUtility.ConvertInternalNameToPropertyName(root);

            return root;
        }
    }
}
