/*
 * Bindable holder for the currently active CommandController, assigned through the base class's
 * SetProperty.
 */
using JaldaLin.Application.Presentation.ViewModels;
using SaveToJaldaLin.Controllers;

namespace SaveToJaldaLin.ViewModels
{
    public class CommandManagerViewModel : ObservableViewModel
    {
        private CommandController _activeCommand;

        public CommandManagerViewModel()
        {
        }

        public CommandController ActiveCommand
        {
            get => _activeCommand;
            set => SetProperty(ref _activeCommand, value);
        }
    }
}
