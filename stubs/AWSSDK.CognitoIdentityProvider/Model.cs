// Stand-in for AWSSDK.CognitoIdentityProvider's request, response and value types (Amazon.CognitoIdentityProvider.Model)
// that the sign-in code and the Cognito authentication stand-in use.
namespace Amazon.CognitoIdentityProvider.Model;

public class AttributeType
{
    public string Name { get; set; }

    public string Value { get; set; }
}

public class AuthenticationResultType
{
    public string IdToken { get; set; }

    public string AccessToken { get; set; }

    public string RefreshToken { get; set; }

    /// <summary>Seconds the id and access tokens stay valid.</summary>
    public int ExpiresIn { get; set; }

    public string TokenType { get; set; }
}

/// <summary>
/// There are no SecretHash, ValidationData or ClientMetadata properties, which the SDK's request
/// has, so a client secret or validation data cannot be passed.
/// </summary>
public class SignUpRequest
{
    public string ClientId { get; set; }

    public string Username { get; set; }

    public string Password { get; set; }

    public List<AttributeType> UserAttributes { get; set; } = new List<AttributeType>();
}

public class SignUpResponse
{
    public bool UserConfirmed { get; set; }

    public string UserSub { get; set; }
}

public class ConfirmSignUpRequest
{
    public string ClientId { get; set; }

    public string Username { get; set; }

    public string ConfirmationCode { get; set; }
}

public class ConfirmSignUpResponse
{
}

public class ResendConfirmationCodeRequest
{
    public string ClientId { get; set; }

    public string Username { get; set; }
}

public class ResendConfirmationCodeResponse
{
}

public class InitiateAuthRequest
{
    public AuthFlowType AuthFlow { get; set; }

    public string ClientId { get; set; }

    public Dictionary<string, string> AuthParameters { get; set; } = new Dictionary<string, string>();
}

public class InitiateAuthResponse
{
    public AuthenticationResultType AuthenticationResult { get; set; }

    public ChallengeNameType ChallengeName { get; set; }

    public string Session { get; set; }
}

public class RespondToAuthChallengeRequest
{
    public ChallengeNameType ChallengeName { get; set; }

    public string ClientId { get; set; }

    public Dictionary<string, string> ChallengeResponses { get; set; } = new Dictionary<string, string>();

    public string Session { get; set; }
}

public class RespondToAuthChallengeResponse
{
    public AuthenticationResultType AuthenticationResult { get; set; }

    public ChallengeNameType ChallengeName { get; set; }

    public string Session { get; set; }
}

public class GetUserRequest
{
    public string AccessToken { get; set; }
}

public class GetUserResponse
{
    public string Username { get; set; }

    public List<AttributeType> UserAttributes { get; set; } = new List<AttributeType>();
}

public class ForgotPasswordRequest
{
    public string ClientId { get; set; }

    public string Username { get; set; }
}

public class ForgotPasswordResponse
{
}

public class ConfirmForgotPasswordRequest
{
    public string ClientId { get; set; }

    public string Username { get; set; }

    public string ConfirmationCode { get; set; }

    public string Password { get; set; }
}

public class ConfirmForgotPasswordResponse
{
}
