/*
 * Contracts for objects that can produce a deep copy or a shallow copy of themselves.
 */
namespace Belravel.MeltaNor.Core
{
    public interface IDeepCloneable { object DeepClone(); }
    public interface IShallowCloneable { object ShallowClone(); }
}
