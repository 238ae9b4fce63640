// Stand-in for the third-party DotNetLib.Windows.Forms ContainerListView control's item, which no
// package registry serves. FunctionMap only holds a reference to one, so the class alone is here.
namespace DotNetLib.Windows.Forms
{
    public class ContainerListViewItem
    {
    }
}
