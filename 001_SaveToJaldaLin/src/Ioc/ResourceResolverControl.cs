/*
 * Resolves a service of type T from the unit of work of the nearest enclosing UnitOfWorkScope and
 * exposes it as ResolvedInstance. On Loaded it finds that scope, subscribes to its
 * UnitOfWorkChanged event and resolves. Each later change of the scope's unit of work triggers a
 * fresh resolve. Outside the designer, a null unit of work clears the instance.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SaveToJaldaLin.Extensions;

namespace SaveToJaldaLin.Ioc
{
    /// <summary>
    /// The dependency property is registered once on this non-generic base, so every closed
    /// ResourceResolverControl&lt;T&gt; shares it.
    /// </summary>
    public class ResourceResolverControl : ContentControl
    {
        public static readonly DependencyProperty ResolvedInstanceProperty = DependencyProperty.Register(
            "ResolvedInstance", typeof(object), typeof(ResourceResolverControl), new PropertyMetadata());

    }

    public class ResourceResolverControl<T> : ResourceResolverControl where T: class
    {
        private UnitOfWorkScope _activeScope;

        public ResourceResolverControl()
        {
            Loaded += OnLoaded;
        }

        public T ResolvedInstance
        {
            get => GetValue(ResolvedInstanceProperty) as T;
            private set => SetValue(ResolvedInstanceProperty, value);
        }

        protected virtual void OnResourceResolved()
        {
        }

        private void OnLoaded(object sender, EventArgs e)
        {
            AttemptAttachToUnitOfWork();
        }
            

        /// <summary>
        /// Resolves again when the enclosing scope differs from the tracked one or nothing has been
        /// resolved yet. The subscription moves from the old scope to the new one before resolving,
        /// so only the current scope's changes are followed.
        /// </summary>
        private void AttemptAttachToUnitOfWork()
        {
            var parentUnitOfWorkScope = this.FindAncestor<UnitOfWorkScope>();

            if (parentUnitOfWorkScope != _activeScope || ResolvedInstance == null)
            {
                if (_activeScope != null)
                {
                    _activeScope.UnitOfWorkChanged -= UnitOfWorkChanged;
                }

                if (parentUnitOfWorkScope != null)
                {
                    parentUnitOfWorkScope.UnitOfWorkChanged += UnitOfWorkChanged;
                }

                _activeScope = parentUnitOfWorkScope;
                PerformResolve(_activeScope?.UnitOfWork);
            }
        }

        private void UnitOfWorkChanged(object sender, RoutedEventArgs e)
        {
            PerformResolve(((UnitOfWorkScope) sender).UnitOfWork);
        }

        private void PerformResolve(IWpfUnitOfWork unitOfWork)
        {
            if (unitOfWork == null)
            {
                // With no unit of work, the designer still gets an instance from the root unit of
                // work, while at run time the instance is cleared.
                if (DesignerProperties.GetIsInDesignMode(this))
                {
                    ResolvedInstance = WpfComponentContainer.Current.RootWpfUnitOfWork.Resolve<T>();
                }
                else
                {
                    ResolvedInstance = default(T);
                }

            }
            else
            {
                ResolvedInstance = unitOfWork.Resolve<T>();
                // Runs only after a resolve from a real unit of work, not for the designer
                // fallback or a cleared instance.
                OnResourceResolved();
            }
        }
    }
}
