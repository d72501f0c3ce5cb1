using System;
using UnityEngine;

namespace VallaNo.Runtime
{
    // One profile's button in ProfileListView. Placeholder: issue 9 writes it.
    public class ProfileButtonSlot : MonoBehaviour
    {
        public void Setup(string key)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
