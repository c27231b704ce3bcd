/*
 * Stand-in for Unity's event system, Unity UI and TextMeshPro (host engine): events with their
 * serialized (persistent) and code-added listeners, checkboxes, buttons, images, layout groups and
 * text. A serialized listener is what the editor stores with a scene and Instantiate copies; the
 * stand-in game adds them through AddPersistentListener.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        private List<KeyValuePair<string, Delegate>> _persistent = new();
        private List<Delegate> _listeners = new();

        public int GetPersistentEventCount() => _persistent.Count;

        public string GetPersistentMethodName(int index) => _persistent[index].Key;

        protected void AddPersistent(string methodName, Delegate call) => _persistent.Add(new(methodName, call));

        protected void AddRuntime(Delegate call) => _listeners.Add(call);

        /// <summary>Serialized listeners first, then the ones added in code.</summary>
        protected IEnumerable<Delegate> Calls()
        {
            foreach (KeyValuePair<string, Delegate> call in _persistent.ToArray())
            {
                yield return call.Value;
            }
            foreach (Delegate call in _listeners.ToArray())
            {
                yield return call;
            }
        }

        internal UnityEventBase CloneSerialized()
        {
            UnityEventBase copy = (UnityEventBase)MemberwiseClone();
            copy._persistent = new(_persistent);
            copy._listeners = new();
            return copy;
        }
    }

    /// <summary>
    /// Unlike Unity's UnityEvent, which has AddListener, RemoveListener and Invoke, this stub has
    /// none of them, so a Button's onClick can be neither subscribed to nor fired here.
    /// </summary>
    public class UnityEvent : UnityEventBase
    {
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddRuntime(call);

        public void AddPersistentListener(string methodName, UnityAction<T0> call) => AddPersistent(methodName, call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate call in Calls())
            {
                ((UnityAction<T0>)call)(arg0);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool _isOn;

        public ToggleEvent onValueChanged = new();

        /// <summary>Setting a new value fires onValueChanged.</summary>
        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value)
                {
                    return;
                }
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new();
    }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
    }

    public class LayoutGroup : MonoBehaviour
    {
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        /// <summary>
        /// A plain field in this stub: setting it fires no onValueChanged, unlike TextMeshPro's
        /// input field, whose text setter raises that event.
        /// </summary>
        public string text = "";
    }
}
