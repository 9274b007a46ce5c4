using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace mireRa
{
    /// <summary>
    /// Raises PropertyChanged by posting it through sc, so handlers run on that context's thread
    /// (the UI thread that Program.Main gives AppController and the robot).
    /// </summary>
    public class PostingNotifier : INotifyPropertyChanged
    {
        public SynchronizationContext sc = null;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void SetProperty<T>(ref T field, T value,
            [CallerMemberName] string propertyName = null)
        {
            // A null field is always assigned and always raises a notification, even when the new
            // value is also null. A non-null field that Equals the new value raises nothing.
            if ((field != null) && field.Equals(value)) return;
            field = value;
            RaisePropertyChanged(propertyName);
        }
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            // When sc is null the field still changes, but no PropertyChanged is raised at all.
            sc?.Post(x =>
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }, propertyName);
        }
    }
}
