// Stand-in for the IDE's component interfaces assembly (UFInterfaces): the base interface every
// IDE component implements and the base class of hosted components, as the wizard plug-in uses them.
namespace UFInterfaces
{
    /// <summary>
    /// Implemented by every component the IDE loads; the IDE calls Initialize once after loading.
    /// </summary>
    public interface IUFInterfaceBase
    {
        void Initialize();
    }
}

namespace UFInterfaces.CoreHostComponents
{
    /// <summary>
    /// Base of a component the IDE hosts under the service interface T.
    /// </summary>
    public abstract class ComponentBase<T> where T : class
    {
    }
}
