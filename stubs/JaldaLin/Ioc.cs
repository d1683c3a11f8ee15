// Stand-in for the maker's JaldaLin library (not available here): the component container, handed on to Autofac.
using Autofac;
using Autofac.Builder;

namespace JaldaLin.Ioc
{
    public enum ComponentBindingScope
    {
        /// <summary>One instance for the whole container.</summary>
        Shared = 0,
        /// <summary>One instance per unit of work.</summary>
        Dependent,
        /// <summary>One instance per unit of work.</summary>
        Instance,
        /// <summary>A new instance at each resolve, owned by the unit of work that resolves it.</summary>
        Inherit
    }

    public interface IComponentResolver
    {
        T Resolve<T>() where T : class;
        object Resolve(Type type);
    }

    public interface IComponentContainer
    {
        void BindToInstance<T>(T instance) where T : class;
        void BindToSelf<T>(ComponentBindingScope scope = ComponentBindingScope.Shared) where T : class;
        void BindToImplementation<TService, TImplementation>(ComponentBindingScope scope = ComponentBindingScope.Shared)
            where TImplementation : class, TService;
        void BindToImplementation<TService, TImplementation, TAlso>(ComponentBindingScope scope = ComponentBindingScope.Shared)
            where TImplementation : class, TService, TAlso;
        void BindToFactory<T>(Func<Type, T> factory, ComponentBindingScope scope = ComponentBindingScope.Shared) where T : class;
    }
}

namespace JaldaLin.Application.Ioc
{
    using JaldaLin.Ioc;

    public interface IUnitOfWorkScope : IComponentResolver, IDisposable
    {
        IUnitOfWorkScope CreateUnitOfWork();
    }

    public class AutofacApplicationComponentContainer : IComponentContainer, IDisposable
    {
        private readonly ContainerBuilder _builder = new ContainerBuilder();
        private IContainer _container;

        public void BindToInstance<T>(T instance) where T : class
        {
            _builder.RegisterInstance(instance).AsSelf();
        }

        public void BindToSelf<T>(ComponentBindingScope scope = ComponentBindingScope.Shared) where T : class
        {
            ApplyScope(_builder.RegisterType<T>().AsSelf(), scope);
        }

        public void BindToImplementation<TService, TImplementation>(ComponentBindingScope scope = ComponentBindingScope.Shared)
            where TImplementation : class, TService
        {
            ApplyScope(_builder.RegisterType<TImplementation>().As<TService>(), scope);
        }

        public void BindToImplementation<TService, TImplementation, TAlso>(ComponentBindingScope scope = ComponentBindingScope.Shared)
            where TImplementation : class, TService, TAlso
        {
            ApplyScope(_builder.RegisterType<TImplementation>().As<TService>().As<TAlso>(), scope);
        }

        public void BindToFactory<T>(Func<Type, T> factory, ComponentBindingScope scope = ComponentBindingScope.Shared) where T : class
        {
            ApplyScope(_builder.Register(_ => factory(typeof(T))).As<T>(), scope);
        }

        public IUnitOfWorkScope Build()
        {
            _container = _builder.Build();
            return new AutofacUnitOfWorkScope(_container);
        }

        public void Dispose()
        {
            _container?.Dispose();
        }

        private static void ApplyScope<TLimit, TActivatorData, TStyle>(IRegistrationBuilder<TLimit, TActivatorData, TStyle> registration, ComponentBindingScope scope)
        {
            switch (scope)
            {
                case ComponentBindingScope.Shared:
                    registration.SingleInstance();
                    break;
                case ComponentBindingScope.Dependent:
                case ComponentBindingScope.Instance:
                    registration.InstancePerLifetimeScope();
                    break;
                default:
                    registration.InstancePerDependency();
                    break;
            }
        }

        private sealed class AutofacUnitOfWorkScope : IUnitOfWorkScope
        {
            private readonly ILifetimeScope _lifetimeScope;

            public AutofacUnitOfWorkScope(ILifetimeScope lifetimeScope)
            {
                _lifetimeScope = lifetimeScope;
            }

            public T Resolve<T>() where T : class => _lifetimeScope.Resolve<T>();

            public object Resolve(Type type) => _lifetimeScope.Resolve(type);

            public IUnitOfWorkScope CreateUnitOfWork() => new AutofacUnitOfWorkScope(_lifetimeScope.BeginLifetimeScope());

            public void Dispose() => _lifetimeScope.Dispose();
        }
    }
}
