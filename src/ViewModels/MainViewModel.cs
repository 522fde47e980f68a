/*
 * Exposes to Cocoa bindings a mutable array of chat view models as Chats and ChatCount, plus an
 * Email property that sends key-value change notices and can only be set inside the class.
 */
using System;
using Foundation;

namespace RendaNor.ViewModels
{
	[Register("MainViewModel")]
	public class MainViewModel : NSObject
	{
		private string _email;
		readonly NSMutableArray<ChatViewModel>  _chats = new NSMutableArray<ChatViewModel>();

		[Export("Chats")]
		public NSArray Chats => _chats;

		[Export("ChatCount")]
		public nuint ChatCount => _chats.Count;

		[Export("Email")]
		public string Email
		{
			get => _email;
			private set
			{
				if (value != _email)
				{
					WillChangeValue("Email");
					_email = value;
					DidChangeValue("Email");
				}
			}
		}

		public MainViewModel()
		{
			
		}
	}
}
