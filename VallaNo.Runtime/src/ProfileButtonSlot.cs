using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VallaNo.Runtime
{
    /// <summary>
    /// One profile's button in ProfileListView: shows the profile's display name and selects the
    /// profile when clicked.
    /// </summary>
    public class ProfileButtonSlot : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private TMP_Text label;

        private string _key;

        public void Setup(string key)
        {
            _key = key;

            // The index entry's display name, else the key itself.
            var entry = ProfileStorage.GetEntry(key);
            if (label != null)
                label.text = string.IsNullOrWhiteSpace(entry?.displayName) ? key : entry.displayName;

            if (button != null)
            {
                button.onClick.RemoveListener(OnClicked);
                button.onClick.AddListener(OnClicked);
            }
        }

        private void OnClicked()
        {
            ProfileStorage.SetSelected(_key);
        }
    }
}
