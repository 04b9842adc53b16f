/*
 * Option sets for query filter comparisons and for the outcomes of a login attempt.
 */
namespace CORE.Repositories.Enums
{
	public enum FilterOperators
	{
		None,
		Contains,
		Equals,
		NotEqual,
		IsNull,
		IsNotNull,
		DoesNotContain,
		Between,
		StartWith,
		EndWith,
		Greater,
		GreaterEquals,
		Less,
		LessEquals,
		Includes,
		IncludesString,
	}

	public enum LoginResult
	{
		/// <summary>
		/// Login results carry explicit numbers, so their values stay fixed even if members are
		/// reordered or inserted.
		/// </summary>
		PassControl = 0,
		Success = 1,
		InvalidPassword = 2,
		UserExpired = 3,
		NeedToChangePassword = 4,
		UserNotFound = 5,
		UserIsNotActive = 6,
		AccountLocked = 7,
		VerificationFailed = 8,
		Required2fa = 9,
		UserIsNotAdmin = 10,
	}
}
