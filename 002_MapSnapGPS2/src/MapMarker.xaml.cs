using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace MapSnapGPS2
{
    public partial class MapMarker : UserControl
    {
        /// <summary>
        /// The registered default is "1". A value set through the property system, as the XAML
        /// loader and bindings do, is copied into the TextBlock by the change callback.
        /// </summary>
        public static readonly DependencyProperty MarkerTextProperty =
            DependencyProperty.Register("MarkerText", typeof(string), typeof(MapMarker), new PropertyMetadata("1",
                (DependencyObject d, DependencyPropertyChangedEventArgs e) =>
                    ((MapMarker)d).textBlockDigit.Text = (string)e.NewValue));

        public MapMarker()
        {
            InitializeComponent();
        }

        public string MarkerText
        {
            get { return textBlockDigit.Text; }
            set { textBlockDigit.Text = value; }
        }
    }
}
