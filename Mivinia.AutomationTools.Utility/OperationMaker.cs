/*
 * Turns a supplied delegate into an operation: the constructor stores the function, and each run's
 * DoOperation passes that run's tokens to it and returns its task.
 */
using System;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility
{
    public class OperationMaker : OperationMakerBase
    {
        private readonly Func<OperationTokensCollection, Task> operationStarter;

        public OperationMaker(string name, Func<OperationTokensCollection, Task> operationStarter) : base(name)
        {
            Requires.NotNull(operationStarter, nameof(operationStarter));

            this.operationStarter = operationStarter;
        }

        protected override Task DoOperation(OperationTokensCollection tokens) => operationStarter(tokens);
    }
}
