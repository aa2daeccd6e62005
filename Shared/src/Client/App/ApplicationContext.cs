using System;
using Shared.Client.Logic;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Client.App
{
    /// <summary>
    /// Owns the business logic of an application and runs it on its own thread.
    /// </summary>
    public class ApplicationContext : IDisposable
    {
        private readonly BusinessLogic _businessLogic;
        private LongThreadHandle _businessLogicThread;

        protected ApplicationContext(LogicFactory logicFactory, bool waitForReady, bool isPlap)
        {
            _businessLogic = logicFactory.CreateBusinessLogic(waitForReady, isPlap);
        }

        protected void StartBusinessLogic()
        {
            _businessLogicThread = LongThread.Run(_businessLogic.Start, "business logic");
        }

        protected void WaitForBusinessLogicThread()
        {
            _businessLogicThread?.Wait();
        }

        public virtual void Dispose()
        {
            Log.Info("Stopping business logic.");
            _businessLogic.Dispose();
            WaitForBusinessLogicThread();
        }
    }
}
