/*
 * A disposable component resolver that can create child units of work and exposes an optional
 * parent.
 */
using JaldaLin.Ioc;

namespace SaveToJaldaLin.Ioc;

public interface IWpfUnitOfWork : IComponentResolver, IDisposable
{
    IWpfUnitOfWork? Parent { get; }

    IWpfUnitOfWork CreateChildUnitOfWork();
}
