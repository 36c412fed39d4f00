/*
 * Exposes the settings in a TidsbankenSyncConnectionInfo object as bindable properties for the
 * settings window. Each flat property reads from and writes into one shared object and raises
 * PropertyChanged under its own name. ConnectionInfo turns that whole object into an XML string
 * and back. Assigning it, or assigning the object itself, replaces the object and raises change
 * events for every property, so bindings reread all fields. Every setter first compares against
 * the current value and returns early when nothing changes, which keeps a binding writing back the
 * same value from raising events.
 */
using Fennotor.Common.Utils;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;



namespace Fennotor.Sync.Tidsbanken.Settings
{
    public class TidsbankenSyncSettingsViewModel: INotifyPropertyChanged
    {

     
        /// <summary>
        /// The object is created with the view model, so every getter has something to read before
        /// any settings are loaded. All the flat properties below read and write this one instance.
        /// </summary>
        private TidsbankenSyncConnectionInfo _TidsbankenSyncConnectionInfo = new TidsbankenSyncConnectionInfo();
        public TidsbankenSyncConnectionInfo TidsbankenSyncConnectionInfo
        {
            get { return _TidsbankenSyncConnectionInfo; }
            set
            {
                // The static object.Equals compares references unless TidsbankenSyncConnectionInfo
                // overrides Equals. Assigning the instance already held is therefore ignored,
                // while a new instance with identical contents still counts as a change.
                if (Equals(_TidsbankenSyncConnectionInfo, value)) return;
                _TidsbankenSyncConnectionInfo = value;

                // Replacing the object changes what every property returns at once, so each of
                // them is announced. A property added later that reads from the object must also
                // be listed here, or its binding keeps showing the value from the old object.
                OnPropertyChanged("ConnectionInfo");
                OnPropertyChanged("ApiURL");
                OnPropertyChanged("UserName");
                OnPropertyChanged("UserPassword");
                OnPropertyChanged("ApiKey");
                
                
                OnPropertyChanged("ActivateImport");
                OnPropertyChanged("ImportAktiviteterToField");
                OnPropertyChanged("ActivateFakturaRecalculate");
                OnPropertyChanged("ActivateOrderPublishing");
                OnPropertyChanged("LonnsartAsTimeart");
                OnPropertyChanged("UploadProjectResponsable");
                OnPropertyChanged("UploadProjectDepartment");
                OnPropertyChanged("UploadEmployeeDepartment");
              
                OnPropertyChanged("ActiveEmployeeOnTidsbankenList");
                OnPropertyChanged("ExportEmployeeStatus");

                OnPropertyChanged("DeactivateOrdersSynchronization");

              

                OnPropertyChanged("TidsbankenSyncConnectionInfo");

            }
        }


        // Connection info
        public string ConnectionInfo
        {
            // The XML is rebuilt from the current object on every read, so it always reflects
            // edits made through the flat properties since the last read.
            get { return SerializeUtils.ToXmlString(TidsbankenSyncConnectionInfo); }
            set
            {
                // Writing back the exact text just read, compared ordinally, is a no-op and raises
                // no event.
                if (string.Equals(ConnectionInfo, value, StringComparison.Ordinal)) return;
                // Null resets every setting to a fresh default object instead of being
                // deserialized.
                if (value == null) TidsbankenSyncConnectionInfo = new TidsbankenSyncConnectionInfo();
                else TidsbankenSyncConnectionInfo = SerializeUtils.FromXmlString<TidsbankenSyncConnectionInfo>(value);
                OnPropertyChanged("ConnectionInfo");
            }
        }


        // API URL
        public string ApiURL
        {
            get { return TidsbankenSyncConnectionInfo.ApiURL; }
            set
            {
                // The ordinal comparison treats a difference in case as a change: "Http" replacing
                // "http" is stored and announced. The same pattern is used by every string
                // property here.
                if (string.Equals(ApiURL, value, StringComparison.Ordinal)) return;
                // Only ApiURL is announced. ConnectionInfo still picks up the new value on its
                // next read because it serializes on each get.
                TidsbankenSyncConnectionInfo.ApiURL = value;
                OnPropertyChanged("ApiURL");
            }
        }

        // UserName
        public string UserName
        {
            get { return TidsbankenSyncConnectionInfo.UserName; }
            set
            {
                if (string.Equals(UserName, value, StringComparison.Ordinal)) return;
                TidsbankenSyncConnectionInfo.UserName = value;
                OnPropertyChanged("UserName");
            }
        }


        public string UserPassword
        {
            get { return TidsbankenSyncConnectionInfo.UserPassword; }
            set
            {
                if (string.Equals(UserPassword, value, StringComparison.Ordinal)) return;
                TidsbankenSyncConnectionInfo.UserPassword = value;
                OnPropertyChanged("UserPassword");
            }
        }


        // APIKey
        public string ApiKey
        {
            get { return TidsbankenSyncConnectionInfo.APIKey; }
            set
            {
                if (string.Equals(ApiKey, value, StringComparison.Ordinal)) return;
                TidsbankenSyncConnectionInfo.APIKey = value;
                OnPropertyChanged("ApiKey");
            }
        }



        public bool ActivateImport
        {
            get { return TidsbankenSyncConnectionInfo.ActivateImport; }
            set
            {
                // Bool flags follow the same pattern: setting true when the flag is already true
                // neither writes nor raises an event.
                if (ActivateImport == value) return;
                TidsbankenSyncConnectionInfo.ActivateImport = value; OnPropertyChanged("ActivateImport");
            }
        }



        public string ImportAktiviteterToField
        {
            get { return TidsbankenSyncConnectionInfo.ImportAktiviteterToField; }
            set
            {
                if (string.Equals(ImportAktiviteterToField, value, StringComparison.Ordinal)) return;
                TidsbankenSyncConnectionInfo.ImportAktiviteterToField = value;
                OnPropertyChanged("ImportAktiviteterToField");
            }
        }


        public bool ActivateFakturaRecalculate
        {
            get { return TidsbankenSyncConnectionInfo.ActivateFakturaRecalculate; }
            set
            {
                if (ActivateFakturaRecalculate == value) return;
                TidsbankenSyncConnectionInfo.ActivateFakturaRecalculate = value; OnPropertyChanged("ActivateFakturaRecalculate");
            }
        }


        public bool ActivateOrderPublishing
        {
            get { return TidsbankenSyncConnectionInfo.ActivateOrderPublishing; }
            set
            {
                if (ActivateOrderPublishing == value) return;
                TidsbankenSyncConnectionInfo.ActivateOrderPublishing = value; OnPropertyChanged("ActivateOrderPublishing");
            }
        }


        public bool LonnsartAsTimeart
        {
            get { return TidsbankenSyncConnectionInfo.LonnsartAsTimeart; }
            set
            {
                if (LonnsartAsTimeart == value) return;
                TidsbankenSyncConnectionInfo.LonnsartAsTimeart = value; OnPropertyChanged("LonnsartAsTimeart");
            }
        }


        public bool UploadProjectResponsable
        {
            get { return TidsbankenSyncConnectionInfo.UploadProjectResponsable; }
            set
            {
                if (UploadProjectResponsable == value) return;
                TidsbankenSyncConnectionInfo.UploadProjectResponsable = value; OnPropertyChanged("UploadProjectResponsable");
            }
        }

        public bool UploadProjectDepartment
        {
            get { return TidsbankenSyncConnectionInfo.UploadProjectDepartment; }
            set
            {
                if (UploadProjectDepartment == value) return;
                TidsbankenSyncConnectionInfo.UploadProjectDepartment = value; OnPropertyChanged("UploadProjectDepartment");
            }
        }


        public bool UploadEmployeeDepartment
        {
            get { return TidsbankenSyncConnectionInfo.UploadEmployeeDepartment; }
            set
            {
                if (UploadEmployeeDepartment == value) return;
                TidsbankenSyncConnectionInfo.UploadEmployeeDepartment = value; OnPropertyChanged("UploadEmployeeDepartment");
            }
        }


        // ActiveEmployee
        public List<int> ActiveEmployeeOnTidsbankenList
        {
            // Returns the list instance held inside the object. Numbers added to or removed from
            // it directly change the stored settings, but raise no event.
            get { return TidsbankenSyncConnectionInfo.ActiveEmployeeOnTidsbankenList; }
            set
            {
                // List equality here is by reference. A different list holding the same numbers
                // counts as a change, while the same instance changed in place is ignored.
                if (Equals(ActiveEmployeeOnTidsbankenList, value)) return;
                TidsbankenSyncConnectionInfo.ActiveEmployeeOnTidsbankenList = value;
                OnPropertyChanged("ActiveEmployeeOnTidsbankenList");
            }
        }




        public bool ExportEmployeeStatus
        {
            get { return TidsbankenSyncConnectionInfo.ExportEmployeeStatus; }
            set
            {
                if (ExportEmployeeStatus == value) return;
                TidsbankenSyncConnectionInfo.ExportEmployeeStatus = value; OnPropertyChanged("ExportEmployeeStatus");
            }
        }

        public bool DeactivateOrdersSynchronization
        {
            get { return TidsbankenSyncConnectionInfo.DeactivateOrdersSynchronization; }
            set
            {
                if (DeactivateOrdersSynchronization == value) return;
                TidsbankenSyncConnectionInfo.DeactivateOrdersSynchronization = value; OnPropertyChanged("DeactivateOrdersSynchronization");
            }
        }
     


    

        /// <summary>
        /// The attribute applies to the event's backing delegate field, so serializing the view
        /// model does not try to include the subscribed handlers.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscribers the handler is null and the call does nothing.
        /// </summary>
        public virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }






}
