using System.Windows;
using System.Windows.Threading;
