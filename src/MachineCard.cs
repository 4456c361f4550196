/*
 * A plain holder with no methods: its fields keep the UI objects that make up one machine card,
 * plus a few remembered numbers and machine references stored beside them.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QUAVEVIO
{
    // One machine's card in the terminal UI; presentation only.
    internal class MachineCard
    {
        public GameObject Root;
        public Image Icon;
        public Text Name, Note;
        public GameObject FuelRoot, QueueRoot;
        public Image Fuel, Queue;
        public Text FuelText, QueueText;
        public Image From, To, Progress;
        public Text Arrow;
        public GameObject PipeIn, PipeOut;
        public Image PipeInBar, PipeOutBar;
        public GameObject FillCheck, TakeCheck;
        public Image FillTick, TakeTick;
        public Image RunIn, RunOut;

        public Machine Seen;
        public float SeenIn, SeenOut, LastFuel;
        public int LastQueue;

        public Machine Target;
        /// <summary>
        /// Both start at -1 rather than the float default of 0.
        /// </summary>
        public float RunInAt = -1f, RunOutAt = -1f;
    }
}
