/*
 * Abstract channel base holding the listener thread that BaseShutDown aborts.
 */
using System.Threading;

namespace BaseLibrary
{
    public abstract class PhysChannel
    {
        protected Thread CommListenerThread1 = null;
        protected void BaseShutDown()
        {
            try
            {
                // Does nothing if no listener thread was started.
                CommListenerThread1?.Abort();
            }
            catch (ThreadAbortException)
            {
            }
        }
        virtual public void Broadcast(BuildBufferBase bbuf)
        {
            throw new ExceptionNeedsAnOverrideMethod("m0351", this);
        }
    }
}
