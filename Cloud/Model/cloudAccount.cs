/*
 * Holds an account's e-mail and name, and raises PropertyChanged with the property's name only
 * when a setter receives a different value.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Cloud.Model
{
    public class cloudAccount : INotifyPropertyChanged
    {
        /// <summary>
        /// Private auto-properties serve as backing stores for the public properties below.
        /// </summary>
        string _accountEmail { set; get; }
        string _accountName { set; get; }
        public string accountEmail { 
            set
            {
                // Strings compare by value, so assigning an equal string, or null over null,
                // raises no event.
                if (_accountEmail == value)
                    return;
                _accountEmail = value;
                // CallerMemberName supplies "accountEmail" here, so bindings refresh that
                // property.
                OnPropertyChanged();
            }
            get
            {
                return _accountEmail;
            }
        }
        public string accountName
        {
            set
            {
                if (_accountName == value)
                    return;
                _accountName = value;
                OnPropertyChanged();
            }
            get
            {
                return _accountName;
            }
        }

        public cloudAccount() { }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // With no subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
