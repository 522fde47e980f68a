using Foundation;

namespace RendaNor
{
    [Register("ViewController")]
    partial class ViewController
    {
        [Outlet]
        AppKit.NSCollectionView ChatCollection { get; set; }

        [Outlet]
        AppKit.NSTextField NameTextField { get; set; }

        [Outlet]
        AppKit.NSTextField WelcomeTextField { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (ChatCollection != null)
            {
                ChatCollection.Dispose();
                ChatCollection = null;
            }

            if (WelcomeTextField != null)
            {
                WelcomeTextField.Dispose();
                WelcomeTextField = null;
            }

            if (NameTextField != null)
            {
                NameTextField.Dispose();
                NameTextField = null;
            }
        }
    }
}
