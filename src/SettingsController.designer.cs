using Foundation;

namespace RendaNor
{
    [Register("SettingsController")]
    partial class SettingsController
    {
        [Outlet]
        AppKit.NSTextField Account { get; set; }

        [Outlet]
        AppKit.NSComboBox AccountDropdown { get; set; }

        [Outlet]
        AppKit.NSTextField Email { get; set; }

        [Outlet]
        AppKit.NSBox NonEmailSettings { get; set; }

        [Outlet]
        AppKit.NSButton SaveButton { get; set; }

        [Outlet]
        AppKit.NSTextField System { get; set; }

        [Outlet]
        AppKit.NSComboBox SystemDropdown { get; set; }

        [Action("Cancel_Clicked:")]
        partial void Cancel_Clicked(Foundation.NSObject sender);

        [Action("EmailCheck_Clicked:")]
        partial void EmailCheck_Clicked(Foundation.NSObject sender);

        [Action("Save_Clicked:")]
        partial void Save_Clicked(Foundation.NSObject sender);

        void ReleaseDesignerOutlets()
        {
            if (Email != null)
            {
                Email.Dispose();
                Email = null;
            }

            if (SaveButton != null)
            {
                SaveButton.Dispose();
                SaveButton = null;
            }

            if (NonEmailSettings != null)
            {
                NonEmailSettings.Dispose();
                NonEmailSettings = null;
            }

            if (AccountDropdown != null)
            {
                AccountDropdown.Dispose();
                AccountDropdown = null;
            }

            if (Account != null)
            {
                Account.Dispose();
                Account = null;
            }

            if (System != null)
            {
                System.Dispose();
                System = null;
            }

            if (SystemDropdown != null)
            {
                SystemDropdown.Dispose();
                SystemDropdown = null;
            }
        }
    }
}
