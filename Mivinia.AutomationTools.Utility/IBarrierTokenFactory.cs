/*
 * Declares a factory that returns a new IBarrierToken on each CreateToken call.
 */
namespace Mivinia.AutomationTools.Utility {

    public interface IBarrierTokenFactory {

        IBarrierToken CreateToken();
    }
}
