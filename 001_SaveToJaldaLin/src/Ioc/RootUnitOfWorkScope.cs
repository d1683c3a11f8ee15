/*
 * Scope that starts with the container's root unit of work.
 */
namespace SaveToJaldaLin.Ioc
{
    public class RootUnitOfWorkScope : UnitOfWorkScope
    {
        public RootUnitOfWorkScope()
        {
            // This goes through the public setter path, so the scope treats the value as not owned
            // and neither disposes it nor replaces it with a child.
            UnitOfWork = WpfComponentContainer.Current.RootWpfUnitOfWork;
        }
    }
}
