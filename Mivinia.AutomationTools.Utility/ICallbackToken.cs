/*
 * Exposes pause and resume as events whose handlers each return a Task.
 */
using System;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility {

    public interface ICallbackToken {

        event Func<Task> Pause;
        event Func<Task> Resume;
    }
}
