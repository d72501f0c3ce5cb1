using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// 標記由 AdoptGeneratedDefaults 處理過的執行期產生物件。
    /// </summary>
    public sealed class AutoSaveGeneratedTag : MonoBehaviour
    {
    }
}
