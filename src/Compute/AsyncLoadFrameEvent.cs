using System.Threading;

using Diva.Events;

namespace Diva.Compute
{
    /// <summary>
    /// A frame being loaded on the thread pool: the event the loading job sets when it is done,
    /// and the callback ContextCompute.Update runs then on the main thread.
    /// </summary>
    public class AsyncLoadFrameEvent
    {
        public ManualResetEvent evt;
        public AsyncLoadFrameEventCallback _callback;
        public Diva.Volume.Volume _volume;
        public uint _frame;
        public bool _is_film;

        public void Invoke()
        {
            _callback(_volume, _frame, _is_film);
        }
    }
}
