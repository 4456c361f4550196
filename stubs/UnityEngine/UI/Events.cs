// Stand-in for the Unity engine's UI (UnityEngine.Events): UnityAction and UnityEvent, whose runtime listeners live in a delegate field that Instantiate does not copy.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private UnityAction _calls;
        public void AddListener(UnityAction call) { _calls += call; }
        public void RemoveAllListeners() { _calls = null; }
        public void Invoke() { _calls?.Invoke(); }
    }

    public class UnityEvent<T0>
    {
        private UnityAction<T0> _calls;
        public void AddListener(UnityAction<T0> call) { _calls += call; }
        public void RemoveAllListeners() { _calls = null; }
        public void Invoke(T0 arg0) { _calls?.Invoke(arg0); }
    }
}
