namespace RenbeLor.KioskApp.ViewModels
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Holds five independent flags. Each setter stores a new value and raises PropertyChanged only
    /// when the value really changes, so listeners such as data bindings are told just about real
    /// changes.
    /// </summary>
    public class ControlsSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Each flag starts false until a setter assigns it.
        /// </summary>
        private bool urlFieldVisible;
        private bool urlFieldEditable;
        private bool backButtonVisible;
        private bool forwardButtonVisible;
        private bool refreshButtonVisible;


        public bool UrlFieldVisible
        {
            get => this.urlFieldVisible;
            set
            {
                // Skipping equal values means that assigning true over true raises no event;
                // without this check, listeners would be notified when nothing changed.
                if (value == this.urlFieldVisible) return;
                this.urlFieldVisible = value;
                // Passing the name with nameof overrides the CallerMemberName default, and the
                // result is the same string, "UrlFieldVisible".
                OnPropertyChanged(nameof(this.UrlFieldVisible));
            }
        }

        public bool UrlFieldEditable
        {
            get => this.urlFieldEditable;
            set
            {
                if (value == this.urlFieldEditable) return;
                this.urlFieldEditable = value;
                OnPropertyChanged(nameof(this.UrlFieldEditable));
            }
        }

        public bool BackButtonVisible
        {
            get => this.backButtonVisible;
            set
            {
                if (value == this.backButtonVisible) return;
                this.backButtonVisible = value;
                OnPropertyChanged(nameof(this.BackButtonVisible));
            }
        }

        public bool ForwardButtonVisible
        {
            get => this.forwardButtonVisible;
            set
            {
                if (value == this.forwardButtonVisible) return;
                this.forwardButtonVisible = value;
                OnPropertyChanged(nameof(this.ForwardButtonVisible));
            }
        }

        public bool RefreshButtonVisible
        {
            get => this.refreshButtonVisible;
            set
            {
                if (value == this.refreshButtonVisible) return;
                this.refreshButtonVisible = value;
                OnPropertyChanged(nameof(this.RefreshButtonVisible));
            }
        }

        /// <summary>
        /// Lists all five flags as name and value pairs in declaration order, for example
        /// "UrlFieldVisible: True, UrlFieldEditable: False, …".
        /// </summary>
        public override string ToString()
        {
            return
                $"UrlFieldVisible: {this.UrlFieldVisible}, UrlFieldEditable: {this.UrlFieldEditable}, BackButtonVisible: {this.BackButtonVisible}, ForwardButtonVisible: {this.ForwardButtonVisible}, RefreshButtonVisible: {this.RefreshButtonVisible}";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When propertyName is omitted it defaults to the calling member's name, and being virtual
        /// lets a subclass intercept every notification.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional invoke reads the event once, so when no handler is subscribed
            // nothing is raised and no exception occurs.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
