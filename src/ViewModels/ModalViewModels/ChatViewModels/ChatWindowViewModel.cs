/*
 * Backs a group chat screen. Shell navigation hands over the group as URL-encoded JSON, which
 * selects the group and starts loading its messages. Stored messages are read from SqlDataStore
 * and shown, and then a latest-chats request goes out over App.LocationSharing. Messages raised by
 * its ChatMessageEventHandler are filtered to this group, checked for duplicates and appended on
 * the main thread. FirstMessage holds a message time that the load-more command uses as the start
 * key for a previous-chats request. Outgoing text is saved locally as unsent and then handed to
 * App.LocationSharing to send.
 */
using BrideZa.Models;
using System;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Syncfusion.Maui.Chat;
using Microsoft.Maui.Storage;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json;

namespace BrideZa.ViewModels.ModalViewModels.ChatViewModels
{
    public class ChatWindowViewModel : BaseViewModel, IQueryAttributable
    {
        /// <summary>
        /// These are set from the deserialized group. GroupGUID also filters incoming messages and
        /// keys every request sent from here.
        /// </summary>
        public string GroupGUID;
        public string GroupName;
        public Group SelectedGroup;

        #region Fields

        private ObservableCollection<object> messages;

        private Author currentUser;

        /// <summary>
        /// This is the start key for previous-chats requests. It stays null until LoadMessages
        /// finds a stored message or a new one arrives.
        /// </summary>
        private ChatMessage FirstMessage;

        #endregion

        #region Constructor
        /// <summary>
        /// This runs on navigation. A missing group key throws at the indexer. An empty or
        /// whitespace value shows an alert and goes back one page without loading anything.
        /// </summary>
        public async void ApplyQueryAttributes(IDictionary<string, string> query)
        {
            string groupString = HttpUtility.UrlDecode(query["group"]);
            if (string.IsNullOrWhiteSpace(groupString))
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Group chat not found", "Ok");
                await Shell.Current.GoToAsync("..");
                return;
            }
            SelectedGroup = JsonConvert.DeserializeObject<Group>(groupString);
            GroupGUID = SelectedGroup.GUID;
            GroupName = SelectedGroup.GroupName;
            // LoadMessages must come after GroupGUID is set, because it both queries the store and
            // sends its request by that GUID.
            Title = GroupName;
            LoadMessages();
        }

        public ICommand LoadMoreCommand { get; set; }

        /// <summary>
        /// With no messages shown there is no start key, so the command is disabled and the busy
        /// flag is cleared.
        /// </summary>
        private bool CanLoadMoreItems(object obj)
        {   
            if (Messages.Count > 0)
            {
                return true;
            }
            else
            {
                IsBusy = false;
                return false;
            }
        }

        /// <summary>
        /// LoadMoreMessages is async void, so this finally block runs once that method yields at
        /// its first await. Any failure after that point is caught inside LoadMoreMessages, not
        /// here.
        /// </summary>
        private void LoadMoreItems(object obj)
        {
            try
            {
                IsBusy = true;
                LoadMoreMessages();
            }
            catch
            {
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The previous-chats request is keyed on the earliest message's time, stored or arrived.
        /// With no message FirstMessage is null, the exception is swallowed and nothing is sent.
        /// </summary>
        private async void LoadMoreMessages() {
            try
            {
                ChatMessageRequest messageRequest = new ChatMessageRequest()
                {
                    GroupGUID = GroupGUID,
                    token = await SecureStorage.GetAsync("user_token"),
                    msg = "GetPreviousChats",
                    StartKeyTime = FirstMessage.SentTime
                };
                string json = JsonConvert.SerializeObject(messageRequest);
                App.LocationSharing.SendMessageAsync(json, false);
            }
            catch
            {

            }
            
        }


        public ChatWindowViewModel()
        {
            messages = new ObservableCollection<object>();

            // This user's own stored messages are shown under this author, named by the vessel
            // name from settings.
            currentUser = new Author()
            {
                Name = App.AppSettings.VesselName
            };
            // The handler is attached before connecting. Any message whose GroupGUID differs from
            // this view's is dropped in ChatMessageArrived.
            App.LocationSharing.ChatMessageEventHandler += ChatMessageArrived;
            App.LocationSharing.ConnectToWebServices();
            LoadMoreCommand = new Command<object>(
                p => LoadMoreItems(p),
                q => CanLoadMoreItems(q));
        }

        /// <summary>
        /// The duplicate scan and the Add both run on the main thread, so the collection the chat
        /// view observes is read and changed on one thread only.
        /// </summary>
        private void ChatMessageArrived(object sender, ChatMessageEvent e)
        {
            if (e.message.GroupGUID == GroupGUID)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    bool AddMessage = true;
                    foreach (MessageBase Message in messages)
                    {
                        // SentTime is in Unix milliseconds, so a value of 1500 gives UnixEpoch
                        // plus 1.5 seconds, in UTC. Shown messages hold local time, which is why
                        // the left side is converted with ToUniversalTime.
                        DateTime ST = UnixEpoch.AddMilliseconds(e.message.SentTime);
                        if ((Message.Author.Name == e.message.Vessel) && (Message.DateTime.ToUniversalTime() == ST))
                        {
                            AddMessage = false;
                        }
                        // This second match compares only the local long time strings. A message
                        // from the same vessel with the same time of day to the second counts as
                        // already shown, even if its date or milliseconds differ.
                        if ((Message.Author.Name == e.message.Vessel) && (Message.DateTime.ToLongTimeString() == ST.ToLocalTime().ToLongTimeString()))
                        {
                            AddMessage = false;
                        }
                    }
                    if (AddMessage)
                    {
                        // An earlier message becomes the key for the next previous-chats request.
                        if (FirstMessage == null || e.message.SentTime < FirstMessage.SentTime)
                            FirstMessage = e.message;
                        DateTime SentTime = UnixEpoch.AddMilliseconds(e.message.SentTime);
                        Messages.Add(new TextMessage()
                        {
                            Author = new Author()
                            {
                                Name = e.message.Vessel
                            },
                            Text = e.message.MessageString,
                            DateTime = SentTime.ToLocalTime()

                        });
                    }
                });
            }
        }

        #endregion
        #region Properties
        public ObservableCollection<object> Messages
        {
            get { return messages; }
            set
            {
                messages = value;
                OnPropertyChanged("Messages");
            }
        }

        public Author CurrentUser
        {
            get { return currentUser; }
            set
            {
                currentUser = value;
                RaisePropertyChanged("CurrentUser");
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Only RaisePropertyChanged raises this event. Changes to Messages go through
        /// OnPropertyChanged instead.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        public void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        #endregion

        #region Methods

        private async void LoadMessages()
        {
            // When the store is empty, FirstOrDefault leaves FirstMessage null, which keeps
            // load-more from sending a request.
            var MessageList = await SqlDataStore.GetChatMessages(GroupGUID, "", "", false);
            FirstMessage = MessageList.FirstOrDefault();
            foreach(ChatMessage message in MessageList)
            {
                // A message that throws while being converted is skipped, and the loop carries on
                // with the rest.
                try
                {
                    DateTime SentTime = UnixEpoch.AddMilliseconds(message.SentTime);
                    Author MessageAuthor;
                    // Messages whose User matches UserSub share the currentUser author. Every
                    // other message gets a new author named by its Vessel.
                    if (message.User == App.AppSettings.UserSub)
                    {
                        MessageAuthor = currentUser;
                    }
                    else
                    {
                        MessageAuthor = new Author()
                        {
                            Name = message.Vessel
                        };
                    }
                    
                    TextMessage textMessage = new TextMessage() {
                        Author = MessageAuthor,
                        Text = message.MessageString,
                        DateTime = SentTime.ToLocalTime()
                    };
                    if (!messages.Contains(textMessage))
                    {
                        Messages.Add(textMessage) ;
                    }


                }
                catch (Exception)
                {

                }
                
            }
            // This request is sent only after every stored message has been added to the list.
            try
            {
                ChatMessageRequest messageRequest = new ChatMessageRequest()
                {
                    GroupGUID = GroupGUID,
                    token = await SecureStorage.GetAsync("user_token"),
                    msg = "GetLatestChats"
                };
                string json = JsonConvert.SerializeObject(messageRequest);
                App.LocationSharing.SendMessageAsync(json, false);
            }
            catch (Exception)
            {

            }
            
        }

        /// <summary>
        /// The new message is saved with Sent set to false before it is passed to SendChatMessage.
        /// </summary>
        public void SendMessage(SendMessageEventArgs e)
        {
            App.LocationSharing.CheckForUnsentMessages();
            ChatMessage message = new ChatMessage
            {
                GroupGUID = GroupGUID,
                GroupName = GroupName,
                GUID = Guid.NewGuid().ToString(),
                MessageString = e.Message.Text,
                MessageType = "ChatMessage",
                User = App.AppSettings.UserSub,
                UserName = App.AppSettings.Username,
                SentTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Vessel = App.AppSettings.VesselName,
                MessageContentType = "text",
                Sent = false

            };

            SqlDataStore.InsertChatMessage(message);

            App.LocationSharing.SendChatMessage(message);
        }

        /// <summary>
        /// Shell passes object values here. Any value that is not a string becomes null, which the
        /// string overload treats as a missing group.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            // Shell calls this overload; the group is loaded by the string one.
            ApplyQueryAttributes(query.ToDictionary(q => q.Key, q => q.Value as string));
        }

        #endregion

        /// <summary>
        /// Kind is Utc, so dates built from it shift to device time with ToLocalTime and stay
        /// unchanged under ToUniversalTime.
        /// </summary>
        static readonly DateTime UnixEpoch =
    new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
