/*
 * Holds the account list and the current choice for an account-picking screen. PopulateItems
 * copies the accounts from CloudService into Accounts, and the SelectedCloudAccount setter stores
 * a new choice and calls OnPropertyChanged.
 */
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using XForms.Model;
using XForms.Classes;

namespace XForms.ViewModel
{
    public class SelectAccountViewModel : INotifyPropertyChanged
    {
        public ObservableCollection<cloudAccount> Accounts { get; set; }
        cloudAccount _selectedCloudAccount;
        public cloudAccount SelectedCloudAccount
        {
            get { return _selectedCloudAccount; }
            set
            {
                // cloudAccount does not override ==, so this compares references, and picking the
                // same instance again skips the OnPropertyChanged call.
                if (_selectedCloudAccount == value)
                    return;

                _selectedCloudAccount = value;

                OnPropertyChanged();
            }

        }

        public SelectAccountViewModel()
        {
            Accounts = new ObservableCollection<cloudAccount>();
        }

        /// <summary>
        /// There is no await, so the method runs to the end before it returns its task. Accounts is
        /// not cleared first, so a second call appends the list again.
        /// </summary>
        public async Task PopulateItems()
        {
            foreach (cloudAccount ca in CloudService.GetCloudAccountList())   
            {
                Accounts.Add(ca);
            }
            this.OnPropertyChanged("Accounts");
        }


        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {

        }   

     
    }
}
