using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace MapSnapGPS2
{
    public partial class MapMarker : UserControl
    {
        /// <summary>
        /// The registered default of "1" is not linked to the property below, which reads and
        /// writes the TextBlock directly, so bindings to MarkerText do not reach the text.
        /// </summary>
        public static readonly DependencyProperty MarkerTextProperty =
            DependencyProperty.Register("MarkerText", typeof(string), typeof(MapMarker), new PropertyMetadata("1"));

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
