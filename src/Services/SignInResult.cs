namespace DirectPay.Services;

/// <summary>The outcome of a sign-in attempt, for the screen to word properly.</summary>
internal enum SignInResult { Success, InvalidCredentials, Disabled }
