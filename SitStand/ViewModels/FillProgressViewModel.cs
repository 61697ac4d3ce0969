/*
 * Computes a vertical offset for a fill indicator 50 units tall from Value taken as a fraction of
 * Maximum. Setting either input recomputes TranslateY through Update and notifies listeners, and
 * the offset wraps so that each whole multiple of Maximum starts the fill over.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SitStand.Annotations;

namespace SitStand.ViewModels
{
    public class FillProgressViewModel : INotifyPropertyChanged
    {
        private const double _height = 50;

        private double _maximum = 0.4;
        private double _value = 0.1;
        private double _translateY;

        public double TranslateY
        {
            get { return _translateY; }
            set
            {
                _translateY = value;
                OnPropertyChanged();
            }
        }

        public double Maximum
        {
            get { return _maximum; }
            set
            {
                _maximum = value;
                Update();
                OnPropertyChanged();
            }
        }

        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                Update();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// For example, Value 0.1 and Maximum 0.4 give 0.1/0.4*50 = 12.5, and 50 - 12.5 = 37.5;
        /// Value 0.4 divides evenly and takes the first branch, giving 0.
        /// </summary>
        private void Update()
        {
            if (_value % _maximum == 0)
            {
                // The field is written directly and a single notification is raised below, so the
                // TranslateY setter is not involved.
                _translateY = 0;
            }
            else
            {
                _translateY = _height - (_value/_maximum*_height)%_height;
            }
            OnPropertyChanged("TranslateY");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
