using System.IO;
using System.Linq;
using Xunit;

namespace RendaNor.Tests
{
	/// <summary>
	/// Port 5001 is fixed, so these tests never run in parallel.
	/// </summary>
	[CollectionDefinition("port 5001", DisableParallelization = true)]
	public class Port5001 { }

	[Collection("port 5001")]
	public class AppTests
	{
		/// <summary>
		/// The line the app prints when it opens the web console for joiner 201 of account 20, the
		/// account that Running.Account stores.
		/// </summary>
		const string Console = "open http://localhost:5001/v2/chat?joinerId=201&accountId=20";

		[Fact]
		public void FirstStartOpensTheSettingsSheetAndCancelKeepsTheMainWindow()
		{
			var home = Running.NewHome();
			using (var app = Running.AppAt(home))
			{
				app.Expect("window opened: Settings");
				app.Expect("System [textField] \"Live\"");
				// Expect returns the whole matched line, so the hidden marker is checked on the
				// same control's line.
				Assert.EndsWith("(hidden)", app.Expect("WelcomeTextField [textField] \"Welcome\""));
				Assert.EndsWith("(hidden)", app.Expect("NameTextField"));
				app.Type("click Cancel");
				app.Expect("window closed: Settings");
				app.Type("show");
				app.Expect("window RendaNor");
				Assert.Equal(0, app.Exit());
			}
			// Cancel saved nothing: the defaults file that NewHome created empty is still empty.
			Assert.Empty(File.ReadAllLines(Running.DefaultsFile(home)));
		}

		[Fact]
		public void CheckShowsTheAccountsOfTheEmailAndHidesThemWhenTheLookupFails()
		{
			using (var service = Running.Service())
			using (var app = Running.App("SystemName=Dev"))
			{
				void Check(string email)
				{
					app.Type($"type Email {email}");
					app.Type("click Check");
				}
				Check("ann@example.com");
				app.Show("Account [textField] \"Acme Sales\"");
				Assert.DoesNotContain("(hidden)", app.Expect("SaveButton"));
				Check("max@example.com");
				// An address the lookup does not match hides the account part of the sheet again.
				app.Show("NonEmailSettings [box] (hidden)");
				// The capitalised address still finds two accounts, since the service compares
				// e-mails ignoring case.
				Check("JANE@example.com");
				app.Show("AccountDropdown [comboBox] \"\" items: [Acme Sales (bold), Globex Support (bold)]");
				Check("jdoe@example.com");
				// This address makes the system pickable: the text field hides and the dropdown
				// shows Dev, item 2 of three.
				app.Show("System [textField] \"Dev\" (hidden)");
				Assert.EndsWith("SystemDropdown [comboBox] \"\" items: [Live (bold), Staging (bold), Dev (bold)] selected: 2", app.Expect("SystemDropdown"));
				// Killing the service makes the next lookup fail, and the account part and Save
				// must hide again.
				service.Dispose();
				Check("jdoe@example.com");
				app.Show("NonEmailSettings [box] (hidden)");
				Assert.EndsWith("(hidden)", app.Expect("SaveButton"));
			}
		}

		[Fact]
		public void SaveWritesTheAccountAndConnectsAndARestartConnectsAgain()
		{
			// The home is made ahead of time so that the second start below reads the defaults the
			// first one saved.
			var home = Running.NewHome("SystemName=Dev");
			using (var service = Running.Service())
			{
				using (var app = Running.AppAt(home))
				{
					app.Type("type Email jane@example.com");
					app.Type("click Check");
					app.Show("Globex Support (bold)");
					app.Type("click Save");
					// Item 1 of the dropdown is Globex Support, account 20, which the service
					// lookup awaits below.
					app.Type("pick AccountDropdown 1");
					app.Type("click Save");
					app.Expect("window closed: Settings");
					// Log holds every line read so far, so no step since the start, the first Save
					// included, printed an error.
					Assert.DoesNotContain(app.Log, l => l.StartsWith("error:"));
					service.Expect("joiner 201 of account 20 connected");
					app.Type("show");
					Assert.DoesNotContain("(hidden)", app.Expect("WelcomeTextField"));
					app.Expect("NameTextField [textField] \"Jane Roe\" tooltip \"Globex Support\"");
					// Both sides are sorted so that only the set of Key=Value lines counts, not
					// their order.
					Assert.Equal(Running.Account.OrderBy(l => l), File.ReadAllLines(Running.DefaultsFile(home)).OrderBy(l => l));
					Assert.Equal(0, app.Exit());
				}
				using (var app = Running.AppAt(home))
				{
					app.Expect("window opened: RendaNor");
					service.Expect("joiner 201 of account 20 connected");
					// With saved defaults the app goes straight to the main window and connects
					// without ever opening Settings.
					Assert.DoesNotContain(app.Log, l => l.Contains("Settings"));
				}
			}
		}

		[Fact]
		public void AVersionBelowTheMinimumOffersTheDownloadOrTheSettings()
		{
			// The edit raises the minimum version the service reports to 1.0.2, which the test
			// expects the app to be below.
			using (Running.Service(d => d.Replace("\"minSupportedVersion\": \"1.0\"", "\"minSupportedVersion\": \"1.0.2\"")))
			{
				using (var app = Running.App(Running.Account))
				{
					app.Expect("alert Warning: Version not supported");
					// Exit types the alert's button caption instead of quit; Download ends the app
					// with code 0.
					Assert.Equal(0, app.Exit("Download"));
					// The open line is still in the buffer after the process ends, so it can be
					// awaited after Exit.
					app.Expect("open http://localhost:5001/download/mac");
				}
				using (var app = Running.App(Running.Account))
				{
					app.Expect("buttons: Download, Settings");
					app.Type("Settings");
					app.Expect("window opened: Settings");
				}
			}
		}

		[Fact]
		public void ANewerSuggestedVersionAsksBeforeConnecting()
		{
			using (var service = Running.Service(d => d.Replace("\"suggestedVersion\": \"1.0\"", "\"suggestedVersion\": \"1.0.2\"")))
			{
				using (var app = Running.App(Running.Account))
				{
					app.Expect("alert Informational: New version");
					// Declining the newer version lets the app go on and connect as usual.
					app.Type("No");
					service.Expect("joiner 201 of account 20 connected");
				}
				using (var app = Running.App(Running.Account))
				{
					app.Expect("buttons: No, Yes");
					Assert.Equal(0, app.Exit("Yes"));
					app.Expect("open http://localhost:5001/download/mac");
				}
			}
		}

		[Fact]
		public void LiveChatsShowAsTilesWithNotifications()
		{
			using (var service = Running.Service())
			using (var app = Running.App(Running.Account))
			{
				service.Expect("joiner 201 of account 20 connected");
				service.Type("chat 20");
				app.Expect("tile 0: Visitor | No Messages | ");
				app.Expect("notification 1: New Chat: A new chat was started");
				service.Type("visitor 1 hello");
				// Each unanswered visitor message delivers a new notification with the count so
				// far: 1, then 2.
				app.Expect("notification 2: Unanswered Chat: 1 new message");
				service.Type("visitor 1 anyone there?");
				app.Expect("notification 3: Unanswered Chat: 2 new messages");
				service.Type("joiner 1 201 Hi, I am Jane");
				// Joiner 201 is this app's own user, so her reply removes the unanswered
				// notification and the tile waits for the visitor.
				app.Expect("notification 3 removed");
				app.Show("tile 0: Visitor | Awaiting visitor");
				service.Type("chat 20");
				app.Expect("notification 4: New Chat");
				service.Type("joiner 2 202 Hi, I am John");
				app.Expect("notification 4 removed");
				// Another joiner's reply makes him the owner, shown as first name and last
				// initial.
				app.Show("tile 1: Visitor | Owner: John D.");
				service.Type("chat 20");
				app.Expect("notification 5: New Chat");
				// The service splits this line into name, email and phone, each value running up
				// to the next key=, so spaces stay inside values.
				service.Type("lead 3 name=Pat Q Visitor email=pat@example.com phone=555 0100");
				app.Expect("notification 6: New Chat: A new chat was started with Pat Q Visitor");
				app.Show("tile 2: Pat Q Visitor | No Messages");
				service.Type("close 3");
				// Closing chat 3 drops its tile, leaving two, and removes its notification.
				app.Expect("ChatCollection reloaded: 2 tiles");
				app.Expect("notification 6 removed");
				// Dropping every socket must make the app reconnect, and a new chat still
				// notifies, numbering on from 7.
				service.Type("drop");
				service.Expect("joiner 201 of account 20 connected");
				service.Type("chat 20");
				app.Expect("notification 7: New Chat");
			}
		}

		[Fact]
		public void ANotificationOrATileOpensTheWebConsole()
		{
			using (var service = Running.Service())
			using (var app = Running.App(Running.Account))
			{
				service.Expect("joiner 201 of account 20 connected");
				service.Type("chat 20");
				app.Expect("notification 1: New Chat");
				app.Type("notification 1");
				app.Expect(Console);
				app.Type("tile 0");
				app.Expect(Console);
			}
		}
	}
}
