using System;
using UnityEngine;
using UnityEngine.Events;

namespace VallaNo.Runtime
{
    // Saves and loads every save unit of its scene. Placeholder: issue 7 writes it.
    public class AutoSaveManager : MonoBehaviour
    {
        public UnityEvent OnSaveAllCompleted = new UnityEvent();

        public void SaveAll()
        {
            throw new NotImplementedException("issue 7");
        }

        public void SaveAllImmediate()
        {
            throw new NotImplementedException("issue 7");
        }

        public void LoadAll()
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
