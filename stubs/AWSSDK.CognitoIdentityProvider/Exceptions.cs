// Stand-in for AWSSDK.CognitoIdentityProvider's service errors (Amazon.CognitoIdentityProvider.Model).
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider
{
    /// <summary>
    /// These exceptions carry only a message. The SDK's exceptions also take an error type, error
    /// code, request id and HTTP status from the service response.
    /// </summary>
    public class AmazonCognitoIdentityProviderException : AmazonServiceException
    {
        public AmazonCognitoIdentityProviderException(string message) : base(message) { }
    }
}

namespace Amazon.CognitoIdentityProvider.Model
{
    public class CodeMismatchException : AmazonCognitoIdentityProviderException { public CodeMismatchException(string message) : base(message) { } }

    public class ExpiredCodeException : AmazonCognitoIdentityProviderException { public ExpiredCodeException(string message) : base(message) { } }

    public class InvalidParameterException : AmazonCognitoIdentityProviderException { public InvalidParameterException(string message) : base(message) { } }

    public class InvalidPasswordException : AmazonCognitoIdentityProviderException { public InvalidPasswordException(string message) : base(message) { } }

    public class LimitExceededException : AmazonCognitoIdentityProviderException { public LimitExceededException(string message) : base(message) { } }

    public class NotAuthorizedException : AmazonCognitoIdentityProviderException { public NotAuthorizedException(string message) : base(message) { } }

    public class PasswordResetRequiredException : AmazonCognitoIdentityProviderException { public PasswordResetRequiredException(string message) : base(message) { } }

    public class TooManyFailedAttemptsException : AmazonCognitoIdentityProviderException { public TooManyFailedAttemptsException(string message) : base(message) { } }

    public class TooManyRequestsException : AmazonCognitoIdentityProviderException { public TooManyRequestsException(string message) : base(message) { } }

    public class UsernameExistsException : AmazonCognitoIdentityProviderException { public UsernameExistsException(string message) : base(message) { } }

    public class UserNotConfirmedException : AmazonCognitoIdentityProviderException { public UserNotConfirmedException(string message) : base(message) { } }

    public class UserNotFoundException : AmazonCognitoIdentityProviderException { public UserNotFoundException(string message) : base(message) { } }
}
