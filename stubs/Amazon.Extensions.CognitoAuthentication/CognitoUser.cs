// Stand-in for Amazon.Extensions.CognitoAuthentication's CognitoUser: sign-in, refresh, the user's
// attributes, sign-up confirmation and password reset, through the provider. The SRP call shape is kept,
// but the plain provider checks the password itself (USER_PASSWORD_AUTH), with no SRP exchange.
using Amazon.CognitoIdentity;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;

namespace Amazon.Extensions.CognitoAuthentication;

public class CognitoUser
{
    readonly string clientID;
    readonly IAmazonCognitoIdentityProvider provider;

    /// <summary>
    /// The pool and clientSecret are ignored, so no secret hash is ever sent. The library keeps the
    /// pool and derives a secret hash from the secret.
    /// </summary>
    public CognitoUser(string userID, string clientID, CognitoUserPool pool, IAmazonCognitoIdentityProvider provider, string clientSecret = null)
    {
        UserID = userID;
        Username = userID;
        this.clientID = clientID;
        this.provider = provider;
    }

    public string UserID { get; }

    public string Username { get; }

    /// <summary>
    /// The tokens of the last sign-in or refresh; set them from storage to refresh a stored session.
    /// </summary>
    public CognitoUserSession SessionTokens { get; set; }

    public async Task<AuthFlowResponse> StartWithSrpAuthAsync(InitiateSrpAuthRequest srpRequest)
    {
        var response = await provider.InitiateAuthAsync(new InitiateAuthRequest
        {
            AuthFlow = AuthFlowType.USER_PASSWORD_AUTH,
            ClientId = clientID,
            AuthParameters = { ["USERNAME"] = Username, ["PASSWORD"] = srpRequest.Password },
        }).ConfigureAwait(false);
        return Signed(response.AuthenticationResult, null);
    }

    /// <summary>
    /// New id and access tokens for SessionTokens.RefreshToken, which stays.
    /// </summary>
    public async Task<AuthFlowResponse> StartWithRefreshTokenAuthAsync(InitiateRefreshTokenAuthRequest refreshTokenRequest)
    {
        var response = await provider.InitiateAuthAsync(new InitiateAuthRequest
        {
            AuthFlow = refreshTokenRequest.AuthFlowType,
            ClientId = clientID,
            AuthParameters = { ["REFRESH_TOKEN"] = SessionTokens?.RefreshToken },
        }).ConfigureAwait(false);
        return Signed(response.AuthenticationResult, SessionTokens.RefreshToken);
    }

    public Task<AuthFlowResponse> RespondToNewPasswordRequiredAsync(RespondToNewPasswordRequiredRequest newPasswordRequest) =>
        Respond(ChallengeNameType.NEW_PASSWORD_REQUIRED, newPasswordRequest.SessionID, "NEW_PASSWORD", newPasswordRequest.NewPassword);

    public Task<AuthFlowResponse> RespondToSmsMfaAuthAsync(RespondToSmsMfaRequest smsMfaRequest) =>
        Respond(ChallengeNameType.SMS_MFA, smsMfaRequest.SessionID, "SMS_MFA_CODE", smsMfaRequest.MfaCode);

    /// <summary>
    /// No sign-in is required and no id token is added as a login. The library requires an
    /// authenticated session and adds its id token as the login for the user pool.
    /// </summary>
    public CognitoAWSCredentials GetCognitoAWSCredentials(string identityPoolID, RegionEndpoint identityPoolRegion) =>
        new CognitoAWSCredentials(identityPoolID, identityPoolRegion);

    public Task<GetUserResponse> GetUserDetailsAsync()
    {
        if (SessionTokens == null || SessionTokens.ExpirationTime <= DateTime.UtcNow)
            return Task.FromException<GetUserResponse>(new NotAuthorizedException("User is not authenticated."));
        return provider.GetUserAsync(new GetUserRequest { AccessToken = SessionTokens.AccessToken });
    }

    /// <summary>
    /// forcedAliasCreation is dropped here, while the library passes it on as the request's
    /// ForceAliasCreation.
    /// </summary>
    public Task ConfirmSignUpAsync(string confirmationCode, bool forcedAliasCreation) =>
        provider.ConfirmSignUpAsync(new ConfirmSignUpRequest { ClientId = clientID, Username = Username, ConfirmationCode = confirmationCode });

    public Task ResendConfirmationCodeAsync() =>
        provider.ResendConfirmationCodeAsync(new ResendConfirmationCodeRequest { ClientId = clientID, Username = Username });

    public Task ForgotPasswordAsync() =>
        provider.ForgotPasswordAsync(new ForgotPasswordRequest { ClientId = clientID, Username = Username });

    public Task ConfirmForgotPasswordAsync(string confirmationCode, string newPassword) =>
        provider.ConfirmForgotPasswordAsync(new ConfirmForgotPasswordRequest { ClientId = clientID, Username = Username, ConfirmationCode = confirmationCode, Password = newPassword });

    async Task<AuthFlowResponse> Respond(ChallengeNameType challenge, string sessionID, string name, string value)
    {
        var response = await provider.RespondToAuthChallengeAsync(new RespondToAuthChallengeRequest
        {
            ChallengeName = challenge,
            ClientId = clientID,
            Session = sessionID,
            ChallengeResponses = { ["USERNAME"] = Username, [name] = value },
        }).ConfigureAwait(false);
        return response.AuthenticationResult != null
            ? Signed(response.AuthenticationResult, null)
            : new AuthFlowResponse(response.Session, null, response.ChallengeName);
    }

    AuthFlowResponse Signed(AuthenticationResultType result, string keptRefreshToken)
    {
        var issued = DateTime.UtcNow;
        SessionTokens = new CognitoUserSession(result.IdToken, result.AccessToken, result.RefreshToken ?? keptRefreshToken, issued, issued.AddSeconds(result.ExpiresIn));
        return new AuthFlowResponse(null, result, null);
    }
}
