/*
 * Gives a subtree of the visual tree its own dependency-injection unit of work. By default the
 * scope owns it, creating it as a child of the nearest ancestor scope's unit of work; otherwise it
 * is assigned from outside. Loaded and becoming visible create the owned unit of work. Unloaded
 * and becoming hidden drop and dispose it, and a visual parent change does both in turn. Each
 * scope follows its parent's UnitOfWorkChanged event and replaces its child when the parent's unit
 * of work changes, so changes cascade down nested scopes.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using JaldaLin.Validations;
using SaveToJaldaLin.Extensions;

namespace SaveToJaldaLin.Ioc
{
    public class UnitOfWorkScope : UserControl
    {
        public static readonly DependencyProperty UnitOfWorkProperty =
            DependencyProperty.Register(nameof(UnitOfWork), typeof(IWpfUnitOfWork), typeof(UnitOfWorkScope),
                new PropertyMetadata(OnUnitOfWorkChanged));

        /// <summary>
        /// Direct routing means the event is raised only on this scope, so child scopes and
        /// resolver controls subscribe to the scope instance itself.
        /// </summary>
        public static readonly RoutedEvent UnitOfWorkChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(UnitOfWorkChanged), RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(UnitOfWorkScope));

        /// <summary>
        /// Defaults to Owned, the first enum value, so a scope creates its own child unit of work
        /// unless UnitOfWork is assigned from outside.
        /// </summary>
        private UnitOfWorkSource _unitOfWorkSource;
        private UnitOfWorkScope _parent;

        /// <summary>
        /// True once a unit of work is in place, and it blocks initialization until invalidation
        /// resets it. _settingUnitOfWork marks assignments made by SetUnitOfWorkInternal.
        /// </summary>
        private bool _alreadyInitialized;
        private bool _settingUnitOfWork;

        public UnitOfWorkScope()
        {
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnVisibleChanged;
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);

            // Teardown previous context
            AttemptInvalidateUnitOfWork();

            if (Parent != null)
            {
                // Refresh from source
                AttemptInitializeUnitOfWork();
            }
        }

        public event RoutedEventHandler UnitOfWorkChanged
        {
            add => AddHandler(UnitOfWorkChangedEvent, value);
            remove => RemoveHandler(UnitOfWorkChangedEvent, value);
        }

        public IWpfUnitOfWork UnitOfWork
        {
            get => GetValue(UnitOfWorkProperty) as IWpfUnitOfWork;
            protected set => SetValue(UnitOfWorkProperty, value);
        }

        private static void OnUnitOfWorkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var instance = (UnitOfWorkScope)d;

            // The source is checked before an external assignment switches it below, so an owned
            // child replaced from outside is still disposed.
            var oldUnitOfWork = e.OldValue as IWpfUnitOfWork;

            // If this was an owned context and we are setting it, we need to destory
            if (instance._unitOfWorkSource == UnitOfWorkSource.Owned && oldUnitOfWork != null)
            {
                oldUnitOfWork.Dispose();
            }

            // If this wasn't set from internally then assume we are to hook ourselves into a dependency tree if we sit
            // on top of one
            if (!instance._settingUnitOfWork)
            {
                // Unsub and stop refresh from source
                if (instance._parent != null)
                {
                    instance._parent.UnitOfWorkChanged -= instance.ParentUnitOfWorkChanged;
                    instance._parent = null;
                }

                // An external assignment detaches from the parent and marks the scope initialized,
                // so later Loaded or visibility events neither replace nor dispose this value.
                instance._unitOfWorkSource = UnitOfWorkSource.SetThroughDependencyProperty;
                instance._alreadyInitialized = true;
            }

            instance.RaiseEvent(new RoutedEventArgs(UnitOfWorkChangedEvent));
        }

        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                AttemptInitializeUnitOfWork();
            }
            else
            {
                AttemptInvalidateUnitOfWork();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            AttemptInvalidateUnitOfWork();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (IsVisible)
            {
                AttemptInitializeUnitOfWork();
            }
        }

        private void ParentUnitOfWorkChanged(object sender, RoutedEventArgs e)
        {
            Requires.ValidState(sender == _parent, "Parent of the unit of work control has changed unexpectedly");
            RefreshUnitOfWorkFromSource();
        }

        private void AttemptInitializeUnitOfWork()
        {
            if (!_alreadyInitialized)
            {
                // Drops any earlier parent subscription before looking up the nearest ancestor
                // scope again, so the scope listens to at most one parent.
                if (_parent != null)
                {
                    _parent.UnitOfWorkChanged -= ParentUnitOfWorkChanged;
                    _parent = null;
                }
                    
                _parent = this.FindAncestor<UnitOfWorkScope>();

                if (_parent != null)
                {
                    _parent.UnitOfWorkChanged += ParentUnitOfWorkChanged;
                }

                RefreshUnitOfWorkFromSource();
            }
        }

        /// <summary>
        /// Acts only for an owned unit of work. Outside the designer and without an ancestor scope,
        /// nothing is created and _alreadyInitialized stays false, so the next Loaded or visibility
        /// change tries again.
        /// </summary>
        private void RefreshUnitOfWorkFromSource()
        {
            if (_unitOfWorkSource == UnitOfWorkSource.Owned)
            {
                if (DesignerProperties.GetIsInDesignMode(this))
                {
                    UnitOfWork = WpfComponentContainer.Current.RootWpfUnitOfWork;
                }
                else if (_parent != null)
                {
                    var parentContext = _parent?.UnitOfWork;
                    // If the parent has no unit of work yet the child is null, and the parent's
                    // later UnitOfWorkChanged runs this refresh again.
                    SetUnitOfWorkInternal(parentContext?.CreateChildUnitOfWork());
                    _unitOfWorkSource = UnitOfWorkSource.Owned;
                    _alreadyInitialized = true;
                }
            }
        }

        private void AttemptInvalidateUnitOfWork()
        {
            if (_parent != null)
            {
                _parent.UnitOfWorkChanged -= ParentUnitOfWorkChanged;
                _parent = null;
            }

            if (_unitOfWorkSource == UnitOfWorkSource.Owned)
            {
                // Setting null disposes the owned child in OnUnitOfWorkChanged, and clearing
                // _alreadyInitialized lets the next initialization create a fresh one.
                SetUnitOfWorkInternal(null);
                _alreadyInitialized = false;
            }
        }

        /// <summary>
        /// Restores the previous flag instead of resetting it to false, so an assignment nested
        /// inside a change handler still counts as internal.
        /// </summary>
        private void SetUnitOfWorkInternal(IWpfUnitOfWork newUnitOfWork)
        {
            var oldValue = _settingUnitOfWork;
            _settingUnitOfWork = true;
            try
            {
                UnitOfWork = newUnitOfWork;
            }
            finally
            {
                _settingUnitOfWork = oldValue;
            }
        }

        private enum UnitOfWorkSource
        {
            Owned,
            SetThroughDependencyProperty
        }
    }
}
