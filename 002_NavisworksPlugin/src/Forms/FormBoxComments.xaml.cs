using System.Windows;
using System.Windows.Controls;

namespace NavisworksPlugin.Forms
{
  /// <summary>
  /// Interaction logic for FormBoxComments.xaml
  /// </summary>
  public partial class FormBoxComments : Page  
  {

  }
}
