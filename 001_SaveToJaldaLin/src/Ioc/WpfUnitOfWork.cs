/*
 * Wraps a JaldaLin IUnitOfWorkScope and forwards every Resolve call to it. An instance is either
 * attached to an existing scope, which it never disposes, or a child that creates a new scope from
 * its parent's scope, owns it and disposes it.
 */
using System;
using JaldaLin.Application.Ioc;
using JaldaLin.Ioc;
using JaldaLin.Validations;

namespace SaveToJaldaLin.Ioc
{
    public sealed class WpfUnitOfWork : IWpfUnitOfWork
    {
        private IUnitOfWorkScope _lifetimeScope;
        private readonly bool _isLifetimeScopeOwned;

        /// <summary>
        ///     Initializes a new instance of the <see cref="WpfUnitOfWork" /> class.
        /// </summary>
        /// <param name="attachedLifetimeScope">The attached lifetime scope.</param>
        internal WpfUnitOfWork(IUnitOfWorkScope attachedLifetimeScope)
        {
            Requires.NotNull(attachedLifetimeScope, nameof(attachedLifetimeScope));

            _lifetimeScope = attachedLifetimeScope;
            _isLifetimeScopeOwned = false;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="WpfUnitOfWork" /> class.
        /// </summary>
        /// <param name="parentScope">The parent scope.</param>
        internal WpfUnitOfWork(WpfUnitOfWork parentScope)
        {
            Requires.NotNull(parentScope, nameof(parentScope));

            // Parent stays null for attached instances and is set only for children.
            Parent = parentScope;
            _lifetimeScope = parentScope._lifetimeScope.CreateUnitOfWork();
            _isLifetimeScopeOwned = true;
        }

        public IWpfUnitOfWork Parent { get; }

        public TInterface Resolve<TInterface>()
            where TInterface : class
        {
            return _lifetimeScope.Resolve<TInterface>();
        }

        public object Resolve(Type abstraction)
        {
            return _lifetimeScope.Resolve(abstraction);
        }

        public IWpfUnitOfWork CreateChildUnitOfWork()
        {
            // Each call creates a new owned scope, and the caller must dispose the returned unit
            // of work.
            return new WpfUnitOfWork(this);
        }

        public void Dispose()
        {
            if (_isLifetimeScopeOwned)
            {
                _lifetimeScope?.Dispose();
                // Clearing the reference makes a second Dispose a no-op.
                _lifetimeScope = null;
            }
        }
    }
}
