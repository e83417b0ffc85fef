/*
 * Shows a group passed in by navigation and lets the user invite people to it.
 * ApplyQueryAttributes deserializes the group, finds its owner member and decides whether the
 * current user may invite. It then starts LoadGroupMembers to refresh the group from the web
 * service. InviteMember adds a user on the server and, on success, runs the same refresh, so each
 * refresh merges the server copy into the local group and writes it to SqlDataStore.
 */
using System;
using System.Web;
using BrideZa.Models;
using System.Collections.Generic;
using BrideZa.Services;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;

namespace BrideZa.ViewModels.ModalViewModels.AccountManagementViewModels
{
    public class EditGroupViewModel : BaseViewModel, IQueryAttributable
    {
        Group _group = new Group();


        public Group group
        {
            get { return _group; }
            set
            {
                _group = value;
                OnPropertyChanged(nameof(group));
            }
        }


        public bool IsNew;

        DateTime _LocationUpdatedTime = DateTime.Now;


        public DateTime LocationUpdatedTime
        {
            get { return _LocationUpdatedTime; }
            set
            {
                _LocationUpdatedTime = value;
                OnPropertyChanged(nameof(LocationUpdatedTime));
            }
        }

        GroupMember groupMember = new GroupMember();

        public GroupMember ClickedGroup
        {
            get { return groupMember; }
            set
            {
                groupMember = value;
                OnPropertyChanged(nameof(ClickedGroup));
            }
        }

        GroupMember groupOwner = new GroupMember();
        public GroupMember GroupOwner
        {
            get { return groupOwner; }
            set
            {
                groupOwner = value;
                OnPropertyChanged(nameof(GroupOwner));
            }
        }

        bool isSubOwner = false;
        public bool IsSubOwner
        {
            get { return isSubOwner; }
            set
            {
                isSubOwner = value;
                OnPropertyChanged(nameof(IsSubOwner));
            }
        }

        bool membersAllowedToInvite= false;
        public bool MembersAllowedToInvite
        {
            get { return membersAllowedToInvite; }
            set
            {
                membersAllowedToInvite = value;
                OnPropertyChanged(nameof(MembersAllowedToInvite));
            }
        }

        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            // Reset first so that an earlier navigation cannot leave the owner flag set for a
            // different group.
            IsSubOwner = false;
            // Both "group" and "isNew" must be in the query, because the indexer is not guarded
            // and a missing key throws.
            String groupObject = HttpUtility.UrlDecode(query["group"] as string);

            group = JsonConvert.DeserializeObject<Group>(groupObject);

            String isNew = HttpUtility.UrlDecode(query["isNew"] as string);

            // bool.Parse accepts only "true" or "false", in any letter case; any other text throws
            // a FormatException.
            IsNew = bool.Parse(isNew);

            Title = group.GroupName;


            // Matches member GUIDs to group.Owner while ignoring case, and stops at the first
            // match; if no member matches, GroupOwner keeps its earlier value.
            foreach (GroupMember groupMember in group.Members)
            {
                if (groupMember.GUID.Equals(group.Owner, StringComparison.OrdinalIgnoreCase))
                {
                    GroupOwner = groupMember;
                    break;
                }
            }


            // Unlike the owner search above, this is an exact, case-sensitive string comparison
            // with the signed-in user's sub.
            if (group.Owner == App.AppSettings.UserSub)
            {
                IsSubOwner = true;
            }


            // Turns invites on for the owner, or when the group allows member invites; otherwise
            // the flag keeps whatever value it already had.
            if (IsSubOwner || group.AllowMemberInvite)
            {
                MembersAllowedToInvite = true;
            }




            LoadGroupMembers();

        }


        public EditGroupViewModel()
        {
            

        }

        public async void LoadGroupMembers()
        {
            try
            {
                // The result of CopyFromWeb replaces group and is stored locally only when the
                // server returns at least one member, so an empty reply leaves the local group
                // untouched. Any exception is swallowed.
                Group supposedGroup = await App.AccountWebService.GetGroup(group.GUID);

                if (supposedGroup != null &
                    supposedGroup.Members.Count > 0)
                {
                    group = group.CopyFromWeb(supposedGroup);
                    SqlDataStore.UpdateGroup(group);
                    OnPropertyChanged(nameof(group));
                }
            }
            catch(Exception)
            {
            }
        }

        public async void InviteMember(string user)
        {
            try
            {
                // The response body is the alert text in both branches, so the user reads the
                // server's own message. Exceptions thrown by the request are swallowed without any
                // alert.
                var result = await App.AccountWebService.AddUserToGroup(group.GUID,user);

                if (result.IsSuccessStatusCode)
                {

                    await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Success", await result.Content.ReadAsStringAsync(), "Ok");

                    LoadGroupMembers();

                }
                else
                {
                    await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Error", await result.Content.ReadAsStringAsync(), "Ok");
                }

            }
            catch (Exception)
            {

            }
        }

        


    }
}
