/*
 * Computes the geometry for drawing a progress ring as an arc. From Value and Maximum it derives
 * an end angle, measured clockwise from the top, plus the points, radii and large-arc flag a path
 * needs. Each change to Value or Maximum recomputes the angle in Update and raises notifications
 * for the end point and flag.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using SitStand.Annotations;

namespace SitStand.ViewModels
{
    public class RadialProgressViewModel : INotifyPropertyChanged
    {
        private const double Degrees2Rad = Math.PI / 180.0;

        private const double StartAngle = 0;

        /// <summary>
        /// Sweep in degrees; 359.9 stands for a full ring, as 360 would put the end point back on
        /// the start point.
        /// </summary>
        private double _endAngle = 359.9;

        /// <summary>
        /// Also the offset of Center, so the ring fits a square whose side is twice the radius.
        /// </summary>
        private double _radius;

        private double _maximum = 1.0;

        private double _value;
        
        public RadialProgressViewModel(double radius)
        {
            _radius = radius;
        }

        public double Maximum
        {
            get
            {
                return _maximum;
            }
            set
            {
                _maximum = value;
                Update();
            }
        }

        public double Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                Update();
            }
        }

        /// <summary>
        /// A value at or over the maximum gives 359.9 degrees, zero gives none, and anything
        /// between is proportional: value 30 of maximum 120 gives 90 degrees. A zero maximum with
        /// zero value counts as full.
        /// </summary>
        private void Update()
        {
            if (_value >= _maximum)
            {
                _endAngle = 359.9;
            }
            else if (_value == 0.0)
            {
                _endAngle = 0;
            }
            else
            {
                _endAngle = (_value / _maximum) * 360.0 % 360.0;
            }

            OnPropertyChanged("IsLargeArc");
            OnPropertyChanged("EndPoint");
            OnPropertyChanged("Update");
        }

        public bool IsLargeArc
        {
            // if the arc is over 180 degrees we need to set this property so it draws the arc correctly
            get { return Math.Abs(_endAngle - StartAngle) > 180.0; }
        }

        public Point Center
        {
            // Center around which the cord circles
            get { return new Point(_radius, _radius); }
        }

        /// <summary>
        /// The point at angle 0: with radius 75 it is (75, 0), the top of the ring.
        /// </summary>
        public Point StartPoint
        {
            get
            {
                return new Point(
                  Math.Cos((90.0 - StartAngle) * Degrees2Rad) * _radius + Center.X,
                  2 * Center.Y - (Math.Sin((90.0 - StartAngle) * Degrees2Rad) * _radius + Center.Y));
            }
        }

        /// <summary>
        /// Angle a maps to (r + r·sin a, r − r·cos a) with y growing downward, so the arc runs
        /// clockwise: at 90 degrees and radius 75 the end point is (150, 75).
        /// </summary>
        public Point EndPoint
        {
            get
            {
                return new Point(
                  Math.Cos((90.0 - _endAngle) * Degrees2Rad) * _radius + Center.X,
                  2 * Center.Y - (Math.Sin((90.0 - _endAngle) * Degrees2Rad) * _radius + Center.Y));
            }
        }

        /// <summary>
        /// Both arc radii equal the ring's radius, keeping the arc circular.
        /// </summary>
        public Size Size
        {
            get { return new Size(_radius, _radius); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
