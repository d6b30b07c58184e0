/*
 * Declares a point with two settable coordinates, X and Y, of type T.
 */
namespace Mivinia.AutomationTools.Utility
{
	public interface IPoint2D<T>
	{
		T X { get; set; }

		T Y { get; set; }
	}
}
