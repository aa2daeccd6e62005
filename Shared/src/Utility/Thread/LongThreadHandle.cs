namespace Shared.Utility.Thread
{
    public class LongThreadHandle
    {
        private readonly System.Threading.Thread _thread;

        public LongThreadHandle(System.Threading.Thread thread)
        {
            _thread = thread;
        }

        /// <summary>
        /// Blocks until the thread has ended.
        /// </summary>
        public void Wait()
        {
            _thread.Join();
        }
    }
}
