using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Markup;
using NAudio.Wave;
using WF = System.Windows.Forms;
using WD = System.Drawing;
using WM = System.Windows.Media;
using WMI = System.Windows.Media.Imaging;

namespace ObneBex
{
    public partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
    }
}
