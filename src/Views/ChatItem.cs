/*
 * View class for a chat tile, registered as ChatItem. Both the handle and the coder constructors
 * run Initialize, which is empty.
 */
using System;
using AppKit;
using Foundation;

namespace RendaNor.Views
{
    [Register("ChatItem")]
    public class ChatItem : NSView
    {
        public ChatItem(IntPtr handle)
            : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public ChatItem(NSCoder coder)
            : base(coder)
        {
            Initialize();
        }

        void Initialize()
        {
        }
    }
}
