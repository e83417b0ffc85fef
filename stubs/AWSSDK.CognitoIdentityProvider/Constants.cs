// Stand-in for AWSSDK.CognitoIdentityProvider's named constants (challenge names, auth flows).
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider;

/// <summary>
/// Only two challenge names are defined, where the SDK's class lists more.
/// </summary>
public class ChallengeNameType : ConstantClass
{
    public static readonly ChallengeNameType NEW_PASSWORD_REQUIRED = new ChallengeNameType("NEW_PASSWORD_REQUIRED");
    public static readonly ChallengeNameType SMS_MFA = new ChallengeNameType("SMS_MFA");

    public ChallengeNameType(string value) : base(value) { }
}

public class AuthFlowType : ConstantClass
{
    public static readonly AuthFlowType USER_PASSWORD_AUTH = new AuthFlowType("USER_PASSWORD_AUTH");
    public static readonly AuthFlowType REFRESH_TOKEN_AUTH = new AuthFlowType("REFRESH_TOKEN_AUTH");

    public AuthFlowType(string value) : base(value) { }
}
