// Stand-in for the maker's JaldaLin library (not available here): the base of bindable view models.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JaldaLin.Application.Presentation.ViewModels
{
    public class ObservableViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            if (!OnPropertyChanging(propertyName, field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected virtual bool OnPropertyChanging(string propertyName, object oldValue, object newValue)
        {
            return true;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
