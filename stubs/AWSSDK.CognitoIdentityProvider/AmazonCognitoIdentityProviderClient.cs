// Stand-in for AWSSDK.CognitoIdentityProvider's client: a plain user pool on this machine (UserStore), no
// network. Sign-up needs a confirmation code before sign-in; codes come by console and the store file in
// place of e-mail. Passwords need at least 8 characters. The pool never grants custom:UnlockedToTicks:
// a client may not write it, and it is never returned.
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider;

public interface IAmazonCognitoIdentityProvider
{
    Task<SignUpResponse> SignUpAsync(SignUpRequest request);

    Task<ConfirmSignUpResponse> ConfirmSignUpAsync(ConfirmSignUpRequest request);

    Task<ResendConfirmationCodeResponse> ResendConfirmationCodeAsync(ResendConfirmationCodeRequest request);

    Task<InitiateAuthResponse> InitiateAuthAsync(InitiateAuthRequest request);

    Task<RespondToAuthChallengeResponse> RespondToAuthChallengeAsync(RespondToAuthChallengeRequest request);

    Task<GetUserResponse> GetUserAsync(GetUserRequest request);

    Task<ForgotPasswordResponse> ForgotPasswordAsync(ForgotPasswordRequest request);

    Task<ConfirmForgotPasswordResponse> ConfirmForgotPasswordAsync(ConfirmForgotPasswordRequest request);
}

public class AmazonCognitoIdentityProviderConfig
{
}

public class AmazonCognitoIdentityProviderClient : IAmazonCognitoIdentityProvider
{
    const string UnlockedToTicks = "custom:UnlockedToTicks";
    static readonly TimeSpan SignUpCodeLifetime = TimeSpan.FromHours(24);
    static readonly TimeSpan ResetCodeLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// Both constructors ignore their credentials, region and config. The SDK's client uses these
    /// to sign requests and send them to the service, but here every call works on the local
    /// UserStore.
    /// </summary>
    public AmazonCognitoIdentityProviderClient(AWSCredentials credentials, RegionEndpoint region)
    {
    }

    public AmazonCognitoIdentityProviderClient(AWSCredentials credentials, AmazonCognitoIdentityProviderConfig config)
    {
    }

    /// <summary>
    /// No request's ClientId is checked, so any value, including null, is accepted. The service
    /// rejects a client id that names no app client of the pool.
    /// </summary>
    public Task<SignUpResponse> SignUpAsync(SignUpRequest request) => Task.Run(() => UserStore.Change(users =>
    {
        if (string.IsNullOrWhiteSpace(request.Username))
            throw new InvalidParameterException("Username cannot be empty.");
        CheckPassword(request.Password);
        var attributes = request.UserAttributes.ToDictionary(a => a.Name, a => a.Value);
        if (attributes.ContainsKey(UnlockedToTicks))
            throw new NotAuthorizedException("A client attempted to write unauthorized attribute");
        if (!attributes.TryGetValue("email", out var email) || !System.Net.Mail.MailAddress.TryCreate(email, out _))
            throw new InvalidParameterException("Invalid email address format.");
        if (UserStore.Find(users, request.Username) != null)
            throw new UsernameExistsException("User already exists");
        if (users.Any(u => u.Attributes.TryGetValue("email", out var e) && string.Equals(e, email, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidParameterException("Email Exists");

        var user = new StoredUser { Username = request.Username, Sub = Guid.NewGuid().ToString(), Attributes = attributes };
        user.SetPassword(request.Password);
        user.ConfirmationCode = UserStore.NewCode(user, "sign-up confirmation");
        user.ConfirmationCodeIssuedUtc = DateTime.UtcNow;
        users.Add(user);
        return new SignUpResponse { UserConfirmed = false, UserSub = user.Sub };
    }));

    public Task<ConfirmSignUpResponse> ConfirmSignUpAsync(ConfirmSignUpRequest request) => Task.Run(() => UserStore.Change(users =>
    {
        var user = Existing(users, request.Username);
        if (user.Confirmed)
            throw new NotAuthorizedException("User cannot be confirmed. Current status is CONFIRMED");
        CheckCode(user.ConfirmationCode, user.ConfirmationCodeIssuedUtc, SignUpCodeLifetime, request.ConfirmationCode);
        user.Confirmed = true;
        user.ConfirmationCode = null;
        return new ConfirmSignUpResponse();
    }));

    public Task<ResendConfirmationCodeResponse> ResendConfirmationCodeAsync(ResendConfirmationCodeRequest request) => Task.Run(() => UserStore.Change(users =>
    {
        var user = Existing(users, request.Username);
        if (user.Confirmed)
            throw new InvalidParameterException("User is already confirmed.");
        user.ConfirmationCode = UserStore.NewCode(user, "sign-up confirmation");
        user.ConfirmationCodeIssuedUtc = DateTime.UtcNow;
        return new ResendConfirmationCodeResponse();
    }));

    public Task<InitiateAuthResponse> InitiateAuthAsync(InitiateAuthRequest request) => Task.Run(() => UserStore.Change(users =>
    {
        if (request.AuthFlow == AuthFlowType.USER_PASSWORD_AUTH)
        {
            request.AuthParameters.TryGetValue("USERNAME", out var username);
            request.AuthParameters.TryGetValue("PASSWORD", out var password);
            var user = UserStore.Find(users, username);
            if (user == null || !user.HasPassword(password))
                throw new NotAuthorizedException("Incorrect username or password.");
            if (!user.Confirmed)
                throw new UserNotConfirmedException("User is not confirmed.");
            return new InitiateAuthResponse { AuthenticationResult = Tokens.Issue(user, true) };
        }
        if (request.AuthFlow == AuthFlowType.REFRESH_TOKEN_AUTH)
        {
            request.AuthParameters.TryGetValue("REFRESH_TOKEN", out var refreshToken);
            var user = users.FirstOrDefault(u => refreshToken != null && u.RefreshTokens.TryGetValue(refreshToken, out var until) && until > DateTime.UtcNow);
            if (user == null)
                throw new NotAuthorizedException("Invalid Refresh Token");
            return new InitiateAuthResponse { AuthenticationResult = Tokens.Issue(user, false) };
        }
        throw new InvalidParameterException("Unsupported auth flow: " + request.AuthFlow);
    }));

    /// <summary>
    /// This pool never asks a challenge, so no session can answer one.
    /// </summary>
    public Task<RespondToAuthChallengeResponse> RespondToAuthChallengeAsync(RespondToAuthChallengeRequest request) =>
        Task.FromException<RespondToAuthChallengeResponse>(new NotAuthorizedException("Invalid session for the user."));

    public Task<GetUserResponse> GetUserAsync(GetUserRequest request) => Task.Run(() => UserStore.Read(users =>
    {
        var payload = Tokens.Payload(request.AccessToken);
        if (payload == null || !payload.Value.TryGetProperty("token_use", out var use) || use.GetString() != "access")
            throw new NotAuthorizedException("Invalid Access Token");
        if (payload.Value.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            throw new NotAuthorizedException("Access Token has expired");
        var user = UserStore.Find(users, payload.Value.GetProperty("cognito:username").GetString());
        if (user == null || user.Sub != payload.Value.GetProperty("sub").GetString())
            throw new NotAuthorizedException("Invalid Access Token");

        var attributes = new List<AttributeType> { new AttributeType { Name = "sub", Value = user.Sub } };
        attributes.AddRange(user.Attributes.Where(a => a.Key != UnlockedToTicks).Select(a => new AttributeType { Name = a.Key, Value = a.Value }));
        return new GetUserResponse { Username = user.Username, UserAttributes = attributes };
    }));

    public Task<ForgotPasswordResponse> ForgotPasswordAsync(ForgotPasswordRequest request) => Task.Run(() => UserStore.Change(users =>
    {
        var user = Existing(users, request.Username);
        user.PasswordResetCode = UserStore.NewCode(user, "password reset");
        user.PasswordResetCodeIssuedUtc = DateTime.UtcNow;
        return new ForgotPasswordResponse();
    }));

    public Task<ConfirmForgotPasswordResponse> ConfirmForgotPasswordAsync(ConfirmForgotPasswordRequest request) => Task.Run(() => UserStore.Change(users =>
    {
        var user = Existing(users, request.Username);
        CheckCode(user.PasswordResetCode, user.PasswordResetCodeIssuedUtc, ResetCodeLifetime, request.ConfirmationCode);
        CheckPassword(request.Password);
        user.SetPassword(request.Password);
        user.PasswordResetCode = null;
        return new ConfirmForgotPasswordResponse();
    }));

    static StoredUser Existing(List<StoredUser> users, string username) =>
        UserStore.Find(users, username) ?? throw new UserNotFoundException("Username/client id combination not found.");

    /// <summary>
    /// Only the length is checked, and the minimum is fixed at 8 characters. The service instead
    /// applies the pool's configured password policy, such as required character classes.
    /// </summary>
    static void CheckPassword(string password)
    {
        if (password == null || password.Length < 8)
            throw new InvalidPasswordException("Password did not conform with policy: Password not long enough");
    }

    /// <summary>
    /// Wrong codes are not counted and never lock the user out. The service answers repeated
    /// failures with an attempt-limit error.
    /// </summary>
    static void CheckCode(string expected, DateTime issuedUtc, TimeSpan lifetime, string given)
    {
        if (expected == null || given != expected)
            throw new CodeMismatchException("Invalid verification code provided, please try again.");
        if (DateTime.UtcNow - issuedUtc > lifetime)
            throw new ExpiredCodeException("Invalid code provided, please request a code again.");
    }
}
