/*
 * Models groups, their members and the signed-in user as sqlite-net rows, with list-valued members
 * kept in text columns, plus a root type for a user payload that holds pending and confirmed
 * groups. Group.CopyFromWeb merges a received group into a stored one: it takes the received
 * fields and member list but carries over the location data already held locally for each member,
 * matched by GUID. MyUser extends GroupMember with account fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace BrideZa.Models;

public class Group
{
    [PrimaryKey, AutoIncrement]
    public int LocalId { get; set; }
    public bool Public { get; set; }
    [MaxLength(64)]
    public string GroupName { get; set; }
    [MaxLength(255)]
    public string Description { get; set; }
    [MaxLength(255)]
    public string Owner { get; set; }
    public bool SharingLocation { get; set; }
    public bool AllowMemberInvite { get; set; }
    public string IconLocation { get; set; }
    public bool LoadOnMap { get; set; } = true;
    public bool DisplayCallout { get; set; } = true;
    public int MemberCount { get; set; }
    [MaxLength(64)]
    public string GUID { get; set; } = Guid.NewGuid().ToString();
    [MaxLength(32)]
    public string HexColor { get; set; } = "808080";

    /// <summary>
    /// SQLiteNetExtensions serializes each list here into its named Blob text column. Both the blob
    /// strings and the lists start empty rather than null.
    /// </summary>
    [TextBlob("MembersBlob")]
    public List<GroupMember> Members { get; set; } = new List<GroupMember>();
    public string MembersBlob { get; set; } = ""; // For Blobs
    [TextBlob("SharedFeaturesBlob")]
    public List<string> SharedFeaturesGUIDs { get; set; } = new List<string>();
    public string SharedFeaturesBlob { get; set; } = ""; // For Blobs
    [TextBlob("TenderGuidsBlob")]
    public List<string> TenderGuidsList { get; set; } = new List<string>();
    public string TenderGuidsBlob { get; set; } = ""; // For Blobs
    /// <summary>
    /// The lists are compared with != by reference, so a distinct incoming list always replaces the
    /// local one even when their contents match. Owner, SharingLocation, LoadOnMap, DisplayCallout,
    /// MemberCount, HexColor and GUID are left as they are. The method returns this so the call can
    /// be chained.
    /// </summary>
    public Group CopyFromWeb(Group i)
    {
        if (i.Description != Description)
            Description = i.Description;
        if (i.IconLocation != IconLocation)
            IconLocation = i.IconLocation;
        if (i.GroupName != GroupName)
            GroupName = i.GroupName;
        if (i.SharedFeaturesGUIDs != SharedFeaturesGUIDs)
            SharedFeaturesGUIDs = i.SharedFeaturesGUIDs;
        if (i.Public != Public)
            Public = i.Public;
        if (i.TenderGuidsList != TenderGuidsList)
            TenderGuidsList = i.TenderGuidsList;

        AllowMemberInvite = i.AllowMemberInvite;

        // This loop writes into the incoming members, not the local ones. Each incoming member
        // whose GUID matches a local one, ignoring case, gets that local member's last location
        // and time, so replacing Members below keeps them. Incoming members with no local match
        // keep whatever location they arrived with.
        foreach (GroupMember localMember in Members)
        {
            foreach (GroupMember compareMember in i.Members)
            {
                if (string.Equals(compareMember.GUID, localMember.GUID, StringComparison.OrdinalIgnoreCase))
                {
                    compareMember.LocationInfo = localMember.LocationInfo;
                    compareMember.LocationLastReceivedUtcDateTime = localMember.LocationLastReceivedUtcDateTime;
                }
            }
        }

        Members = i.Members;
        return this;
    }
}
public class GroupMember
{
    [PrimaryKey, AutoIncrement]
    public int LocalId { get; set; }
    [MaxLength(64)]
    public string UserName { get; set; } = "Username N/A";
    [MaxLength(255)]
    public string Description { get; set; } = "";
    [MaxLength(64)]
    public string GUID { get; set; }
    public bool UserPending { get; set; } // Confirmed = false // Pending = true 
    [MaxLength(32)]
    public string HexColor { get; set; } = "";
    public string IconLocation { get; set; }
    public string Vessel { get; set; } = "Vessel N/A";
    public bool SharingLocation { get; set; }

    public string UserType { get; set; } = "GroupMember"; // MyUser - GroupMember

    /// <summary>
    /// The location object is stored as text in LocationInfoBlob when the row is saved.
    /// </summary>
    [TextBlob("LocationInfoBlob")]
    public LocationMessageInfo LocationInfo {get; set;}
    public string LocationInfoBlob { get; set; } = ""; // For Blobs

    /// <summary>
    /// DateTime.MinValue marks a member whose location has not been received yet.
    /// </summary>
    public DateTime LocationLastReceivedUtcDateTime { get; set; } = DateTime.MinValue;
}

public class GetUserRootClass
{
    /// <summary>
    /// JsonPropertyName ties each property to its member name in the JSON payload read by
    /// System.Text.Json.
    /// </summary>
    [JsonPropertyName("MyUser")]
    public MyUser User { get; set; }

    [JsonPropertyName("PendingGroups")]
    public List<Group> PendingGroups { get; set; } = new List<Group>();

    [JsonPropertyName("ConfirmedGroups")]
    public List<Group> ConfirmedGroups { get; set; } = new List<Group>();
}

public class MyUser : GroupMember
{
    public string Email { get; set; } = "";
    /// <summary>
    /// Declares a second UserType that hides GroupMember's. Code holding a GroupMember reference
    /// reads the base value "GroupMember", while code typed as MyUser reads "MyUser".
    /// </summary>
    public string UserType { get; set; } = "MyUser";
    public bool ProcessorEnabled { get; set; }
    public string SubscriptionType { get; set; } = "None";
    public string ProcessorGuid { get; set; } = "";
}
