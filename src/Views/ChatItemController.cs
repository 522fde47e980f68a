/*
 * Collection view item for one chat tile, which loads its view from the ChatItem nib when created
 * in code. ChatDataSource.GetItem sets its Chat property, which is exported for key-value
 * observing and notifies observers only when a different ChatViewModel is assigned. View returns
 * the base view cast to ChatItem.
 */
using AppKit;
using RendaNor.ViewModels;
using Foundation;

namespace RendaNor.Views
{
    [Register("ChatItemController")]
    public class ChatItemController : NSCollectionViewItem
    {
        private ChatViewModel _chat;

        public ChatItemController(System.IntPtr handle) : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public ChatItemController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        public ChatItemController()
            : base("ChatItem", NSBundle.MainBundle)
        {
            Initialize();
        }

        void Initialize()
        {
        }

        [Export("Chat")]
        public ChatViewModel Chat
        {
            get => _chat;
            set
            {
                if (_chat != value)
                {
                    WillChangeValue(nameof(Chat));
                    _chat = value;
                    DidChangeValue(nameof(Chat));
                }
            }
        }

        public new ChatItem View => (ChatItem)base.View;
    }
}
