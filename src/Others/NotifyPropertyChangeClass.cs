/*
 * Base class that raises PropertyChanged by name; the event's field is excluded from
 * serialization, so deserialized objects start with no subscribers.
 */
using System;
using System.ComponentModel;
namespace Skrypter.Others
{
    [Serializable]
    public class NotifyPropertyChangeClass : INotifyPropertyChanged
    {
        #region Implementation of INotifyPropertyChanged

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
