// Stand-in for AWSSDK.CognitoIdentity's CognitoAWSCredentials: there is no identity pool here, so these
// are anonymous credentials (asking them for keys throws, as anonymous credentials do).
using Amazon;
using Amazon.Runtime;

namespace Amazon.CognitoIdentity;

public class CognitoAWSCredentials : AnonymousAWSCredentials
{
    public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region)
    {
        IdentityPoolId = identityPoolId;
    }

    public string IdentityPoolId { get; }
}
