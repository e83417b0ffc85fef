// Stand-in for Amazon.Extensions.CognitoAuthentication's session and auth-flow types.
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;

namespace Amazon.Extensions.CognitoAuthentication;

/// <summary>
/// A signed-in user's tokens; IssuedTime and ExpirationTime are UTC.
/// </summary>
public class CognitoUserSession
{
    public CognitoUserSession(string idToken, string accessToken, string refreshToken, DateTime issuedTime, DateTime expirationTime)
    {
        IdToken = idToken;
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        IssuedTime = issuedTime;
        ExpirationTime = expirationTime;
    }

    public string IdToken { get; }

    public string AccessToken { get; }

    public string RefreshToken { get; }

    public DateTime IssuedTime { get; }

    public DateTime ExpirationTime { get; }
}

/// <summary>
/// The outcome of one step of sign-in: tokens (AuthenticationResult), or a challenge to answer.
/// </summary>
public class AuthFlowResponse
{
    public AuthFlowResponse(string sessionID, AuthenticationResultType authenticationResult, ChallengeNameType challengeName)
    {
        SessionID = sessionID;
        AuthenticationResult = authenticationResult;
        ChallengeName = challengeName;
    }

    public string SessionID { get; }

    public AuthenticationResultType AuthenticationResult { get; }

    public ChallengeNameType ChallengeName { get; }
}

public class InitiateSrpAuthRequest
{
    public string Password { get; set; }
}

public class InitiateRefreshTokenAuthRequest
{
    public AuthFlowType AuthFlowType { get; set; }
}

public class RespondToNewPasswordRequiredRequest
{
    public string SessionID { get; set; }

    public string NewPassword { get; set; }
}

public class RespondToSmsMfaRequest
{
    public string SessionID { get; set; }

    public string MfaCode { get; set; }
}
