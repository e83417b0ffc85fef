using BrideZa.Models;

namespace BrideZa.Services;

/// <summary>
/// The account API: the signed-in user, groups and their members, the processor's tenders
/// </summary>
public interface IAccountWebServicesInterface
{
    public Task<HttpResponseMessage?> AddUserToGroup(string groupGUID, string user);
    public Task<HttpResponseMessage?> SaveGroup(Group group);
    public Task<Group?> GetGroup(string groupGUID);
    public Task<GetUserRootClass> SaveUserInfo();
    public Task<bool> UpdateVessel(string vessel);
    public Task<GetUserRootClass?> GetUser();
    public Task AcceptGroupMembership(string groupGUID, string action = "AcceptGroup");
    public Task LeaveGroup(string groupGUID);
    public Task<ProcessorRoot?> GetTenders();
}
