using System;
using JaldaLin.Application.Ioc;
using JaldaLin.Ioc;
using JaldaLin.Validations;

namespace SaveToJaldaLin.Ioc
{
    public class WpfComponentContainer : IDisposable
    {
        AutofacApplicationComponentContainer _innerContainer;

        public WpfComponentContainer()
        {
            _innerContainer = new AutofacApplicationComponentContainer();

            // Each new instance replaces Current, so the last one constructed wins; Dispose does
            // not reset it.
            _activeInstance = this;
        }

        static WpfComponentContainer _activeInstance;

        public static WpfComponentContainer Current
        {
            get { return _activeInstance; }
        }

        /// <summary>
        /// Configure le container à partir d'une fonction fournie en paramètre
        /// </summary>
        public void Configure(Action<IComponentContainer> configureFct)
        {
            Requires.NotNull(configureFct, "configureFct");

            // All registrations must run before Build below, since the root scope is built from
            // what this function registered.
            configureFct(_innerContainer);

            IUnitOfWorkScope root = _innerContainer.Build();

            RootWpfUnitOfWork = new WpfUnitOfWork(root);
        }

        /// <summary>
        /// Permet d'obtenir le <see cref="WpfUnitOfWork"/> racine.
        /// </summary>
        public IWpfUnitOfWork RootWpfUnitOfWork
        {
            get;
            private set;
        }

        /// <summary>
        /// Permet de récupérer le conteneur à utiliser dans les composants non UI
        /// typiquement des services de communication (réseau, etc..)
        /// </summary>
        public IComponentResolver GetNonUiResolver()
        {
            // Null until Configure has run.
            return this.RootWpfUnitOfWork;
        }

        #region IDisposable Members

        /// <summary>
        /// Termine proprement le conteneur.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);

            //Indique au GC de ne pas appeler le destructeur
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool manualDispose)
        {
            // Only an explicit Dispose releases anything; the unit of work goes first because its
            // root scope comes from the inner container.
            if (manualDispose)
            {
                (this.RootWpfUnitOfWork as IDisposable)?.Dispose();
                _innerContainer?.Dispose();
            }
        }

        #endregion

    }
}
