/*
 * A bindable note that pairs text with a position in whole seconds, a text color and edit and
 * delete icons that follow the theme. Each setter changes its field only when the new value
 * differs, then queues PropertyChanged on the UI dispatcher, so listeners hear of the change after
 * the setter returns. ToString gives "position#value", which the note serializer splits again on
 * the first '#'.
 */
using System;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace SecurityToolkit
{
    public class Note : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(String propertyName)
        {
            // Nothing is queued when no handler is attached at the moment of the call.
            if (null != PropertyChanged)
            {
                // Raised asynchronously on the UI thread, so setters may be called from background
                // threads. The last handler may have left by the time it runs.
                Deployment.Current.Dispatcher.BeginInvoke(() => { if (null != PropertyChanged) PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); });
            }
        }

        private string _value = string.Empty;
        [XmlElement]
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                // An equal value returns before any notification, so assigning unchanged text
                // raises no event.
                if (_value == value)
                    return;

                _value = value;
                NotifyPropertyChanged("Value");
            }
        }

        private int _position;
        [XmlElement]
        public int Position
        {
            get
            {
                return _position;
            }
            set
            {
                if (_position == value)
                    return;

                _position = value;
                NotifyPropertyChanged("Position");
            }
        }

        public string PositionAsString
        {
            get
            {
                // Position is read as seconds, so 75 gives 00:01:15, and the first 8 characters of
                // the TimeSpan text are hh:mm:ss for any span under one day.
                TimeSpan ts = new TimeSpan(0, 0, _position);
                return ts.ToString().Substring(0, 8);
            }
        }

        /// <summary>
        /// The color is chosen once, from the theme at construction time, and only a later set
        /// changes it.
        /// </summary>
        private string _foreColor = Utils.LightTheme() ? "Black" : "White";
        public string ForeColor
        {
            get
            {
                return _foreColor;
            }
            set
            {
                if (_foreColor == value)
                    return;

                _foreColor = value;
                NotifyPropertyChanged("ForeColor");
            }
        }

        /// <summary>
        /// The setters run while no handler can yet be attached, so construction queues no
        /// notifications.
        /// </summary>
        public Note(int position, string note)
        {
            Position = position;
            Value = note;
        }

        public System.Windows.Media.Imaging.BitmapImage EditBmpIco
        {
            get
            {
                // Each read builds a new BitmapImage, and the light theme picks the "_black"
                // variant of the icon.
                return new System.Windows.Media.Imaging.BitmapImage(new Uri("/resx/ico/btn_edit" + (Utils.LightTheme() ? "_black" : "") + ".png", UriKind.Relative));
            }
        }
        public System.Windows.Media.Imaging.BitmapImage DeleteBmpIco
        {
            get
            {
                return new System.Windows.Media.Imaging.BitmapImage(new Uri("/resx/ico/btn_delete" + (Utils.LightTheme() ? "_black" : "") + ".png", UriKind.Relative));
            }
        }

        public override string ToString()
        {
            // Value may itself contain '#', because deserialization splits only on the first one.
            return Position.ToString() + "#" + Value;
        }
    }
}
