// Stand-in for Amazon.Extensions.CognitoAuthentication's CognitoUserPool: sign-up through the provider.
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;

namespace Amazon.Extensions.CognitoAuthentication;

public class CognitoUserPool
{
    readonly string clientID;
    readonly IAmazonCognitoIdentityProvider provider;

    public CognitoUserPool(string poolID, string clientID, IAmazonCognitoIdentityProvider provider, string clientSecret = null)
    {
        this.clientID = clientID;
        this.provider = provider;
    }

    /// <summary>
    /// Creates the user, unconfirmed; the pool sends a confirmation code (see CognitoUser.ConfirmSignUpAsync).
    /// </summary>
    public Task SignUpAsync(string userID, string password, IDictionary<string, string> userAttributes, IDictionary<string, string> validationData) =>
        provider.SignUpAsync(new SignUpRequest
        {
            ClientId = clientID,
            Username = userID,
            Password = password,
            UserAttributes = userAttributes.Select(a => new AttributeType { Name = a.Key, Value = a.Value }).ToList(),
        });
}
