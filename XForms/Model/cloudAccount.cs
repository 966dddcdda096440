/*
 * Holds one linked account's name and e-mail address. Each public setter returns early when the
 * value is unchanged; otherwise it stores the value and calls OnPropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace XForms.Model
{
    public class cloudAccount : INotifyPropertyChanged
    {
        private string _accountEmail { get; set; }
        private string _accountName { get; set; }

        public string accountEmail
        {
            get { return _accountEmail; }
            set
            {
                // String == compares contents, so an equal string from a different instance also
                // returns early.
                if (_accountEmail == value)
                    return;

                _accountEmail = value;
                OnPropertyChanged();
            }
        }
        public string accountName
        {
            get { return _accountName; }
            set
            {
                if (_accountName == value)
                    return;

                _accountName = value;
                OnPropertyChanged();
            }
        }
    
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling setter's property name, such as "accountEmail"
        /// when accountEmail is set.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
        }

    }
}
