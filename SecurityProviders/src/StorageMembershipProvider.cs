using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Security;
using ActiveReports.Server.Documents;
using ActiveReports.Server.Security;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;
using System.Globalization;

namespace ActiveReports.Server.StorageSecurity
{
  /// <summary>
  /// A custom membership provider for ASP.NET using active reports storage.
  /// </summary>
  public sealed class StorageMembershipProvider : MembershipProvider, IExtensibleMembershipProvider
  {
    /// <summary>
    /// This is the key for hashes stored without a salt. Changing it makes every such stored value
    /// fail verification.
    /// </summary>
    private const string EncryptionKey = "YOUR-HMAC-KEY";
    /// <summary>
    /// ResetPassword passes this length to Membership.GeneratePassword.
    /// </summary>
    private const int NewPasswordLength = 8;
    /// <summary>
    /// The iteration count is not stored with the hash, so changing it makes every existing salted
    /// hash stop matching.
    /// </summary>
    private const int PasswordHashIterations = 10000;

    /// <summary>
    /// Default membership provider name
    /// </summary>
    internal const string DefaultName = "StorageMembershipProvider";

    private bool _enablePasswordReset;
    private bool _enablePasswordRetrieval;
    private bool _requiresQuestionAndAnswer;
    private bool _requiresUniqueEmail;
    private MembershipPasswordFormat _passwordFormat;
    private int _maxInvalidPasswordAttempts;
    private int _passwordAttemptWindow;
    private int _minRequiredNonAlphanumericCharacters;
    private int _minRequiredPasswordLength;
    private string _passwordStrengthRegularExpression;
    private IDocumentSession _storeClient;

    internal IDocumentSession Store
    {
      // The session is created on first access and reused for the rest of the provider's lifetime.
      get { return _storeClient ?? (_storeClient = StoreFactory.CreateStore()); }
    }

    /// <summary>
    /// <para>Initializes the provider.</para>
    /// </summary>
    public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
    {
      if (config == null)
      {
        throw new ArgumentNullException("config");
      }

      if (string.IsNullOrEmpty(name))
      {
        name = DefaultName;
      }

      // base.Initialize sets Name, which every MembershipUser built here carries as its provider
      // name. The base class also throws if the provider is initialized twice.
      base.Initialize(name, config);

      // Missing or empty settings take the defaults shown. Other values are parsed with the
      // invariant culture, and a malformed one throws from Convert.ChangeType.
      ApplicationName = GetConfigValue(config["applicationName"], System.Web.Hosting.HostingEnvironment.ApplicationVirtualPath);
      _enablePasswordReset = GetConfigValue(config["enablePasswordReset"], true);
      _enablePasswordRetrieval = GetConfigValue(config["enablePasswordRetrieval"], true);
      _requiresQuestionAndAnswer = GetConfigValue(config["requiresQuestionAndAnswer"], false);
      _requiresUniqueEmail = GetConfigValue(config["requiresUniqueEmail"], true);
      _maxInvalidPasswordAttempts = GetConfigValue(config["maxInvalidPasswordAttempts"], 5);
      _passwordAttemptWindow = GetConfigValue(config["passwordAttemptWindow"], 10);
      _minRequiredNonAlphanumericCharacters = GetConfigValue(config["minRequiredNonAlphanumericCharacters"], 1);
      _minRequiredPasswordLength = GetConfigValue(config["minRequiredPasswordLength"], 7);
      _passwordStrengthRegularExpression = GetConfigValue(config["passwordStrengthRegularExpression"], "");

      // A missing passwordFormat means Hashed. Matching is exact and case-sensitive, so any other
      // spelling throws ProviderException.
      switch (config["passwordFormat"] ?? "Hashed")
      {
        case "Hashed":
          _passwordFormat = MembershipPasswordFormat.Hashed;
          break;
        case "Encrypted":
          _passwordFormat = MembershipPasswordFormat.Encrypted;
          break;
        case "Clear":
          _passwordFormat = MembershipPasswordFormat.Clear;
          break;
        default:
          throw new ProviderException(Resources.PasswordFormatNotSupported);
      }
    }

    /// <summary>
    /// <para>Creates a new <see cref="T:System.Web.Security.MembershipUser"/> object to contain the membership user's credential information and adds the new user to the membership system.</para>
    /// </summary>
    /// <param name="username">The user name for the new user.</param>
    /// <param name="password">The password for the new user.</param>
    /// <param name="email">The e-mail address for the new user.</param>
    /// <param name="passwordQuestion">The password question for the new user. If the membership provider is not configured to use a question-and-answer password reset or retrieval, the <paramref name="passwordQuestion"/> parameter is ignored and can be <see langword="null"/> or <see cref="F:System.String.Empty"/>.</param>
    /// <param name="passwordAnswer">The password answer for the new user. If the membership provider is not configured to use a question-and-answer password reset or retrieval, the <paramref name="passwordAnswer"/> parameter is ignored and can be <see langword="null"/> or <see cref="F:System.String.Empty"/>. Even if the membership provider is configured to use a question-and-answer password reset or retrieval, this parameter can be <see langword="null"/> for providers that hash the password answer.</param>
    /// <param name="isApproved">true to indicate that the user is approved for membership in the online community; otherwise false.</param>
    /// <param name="providerUserKey">The provider-specific user identification information for the new user.</param>
    /// <param name="status">When this method returns, contains a <see cref="T:System.Web.Security.MembershipCreateStatus"/> value that indicates whether the user account was successfully created.</param>
    /// <returns>
    /// <para>A <see cref="T:System.Web.Security.MembershipUser"/> object populated with the information for the newly created user.</para>
    /// </returns>
    public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion,
      string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
    {
      // check for duplicate
      if (DoWithStorage(s => s.GetUserByName(username) != null))
      {
        status = MembershipCreateStatus.DuplicateUserName;
        return null;
      }

      // The name check runs first, so a request duplicating both name and e-mail reports
      // DuplicateUserName. With RequiresUniqueEmail off, the e-mail is not checked at all.
      if (RequiresUniqueEmail && DoWithStorage(s => s.GetUserByEmail(email) != null))
      {
        status = MembershipCreateStatus.DuplicateEmail;
        return null;
      }

      // default(DateTime) marks a user that has never been locked out. The password question and
      // answer are not stored, so later reads report an empty question.
      var user = new User
      {
        Name = username,
        Email = email,
        Password = EncodePassword(password),
        IsApproved = isApproved,
        LastLockedOutTime = default(DateTime)
      };

      // save the new user
      IDocumentEnvelope<User> userInfo = DoWithStorage(
        s =>
        {
          // The inserted document is read back to obtain the store-assigned Id and Created time.
          // These become the provider user key and all four dates of the returned user.
          DocumentId userId = s.Insert(user);
          return s.Get<User>(userId);
        },
        "CreateUser"
        );

      status = MembershipCreateStatus.Success;

      // Arguments follow the MembershipUser constructor order. A new user gets an empty comment
      // and isLockedOut false.
      return new MembershipUser(
        Name,
        username,
        userInfo.Id,
        email,
        passwordQuestion,
        "",
        isApproved,
        false,
        userInfo.Created,
        userInfo.Created,
        userInfo.Created,
        userInfo.Created,
        user.LastLockedOutTime
        );
    }

    /// <summary>
    /// <para>Updates the password question and answer for the user.</para>
    /// </summary>
    /// <param name="username">The name of the user.</param>
    /// <param name="password">The user's password.</param>
    /// <param name="newPasswordQuestion">The new password question for the specified user.</param>
    /// <param name="newPasswordAnswer">The new password answer for the specified user.</param>
    /// <returns>
    /// <para>true if the password question and answer are updated successfully; otherwise, false.</para>
    /// </returns>
    public override bool ChangePasswordQuestionAndAnswer(string username, string password,
      string newPasswordQuestion, string newPasswordAnswer)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// <para>Gets the password for the specified user name from the data source.</para>
    /// </summary>
    /// <param name="username">The user to retrieve the password for.</param>
    /// <param name="answer">The password answer for the user.</param>
    /// <returns>
    /// <para>The password for the specified user name.</para>
    /// </returns>
    public override string GetPassword(string username, string answer)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// <para>Gets the number of users currently accessing the application.</para>
    /// </summary>
    /// <returns>
    /// <para>The number of users currently accessing the application.</para>
    /// </returns>
    public override int GetNumberOfUsersOnline()
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// <para>Processes a request to update the password for a membership user.</para>
    /// </summary>
    /// <param name="username">The user to update the password for.</param>
    /// <param name="oldPassword">The current password for the specified user.</param>
    /// <param name="newPassword">The new password for the specified user.</param>
    /// <returns>
    /// <para>true if the password was updated successfully; otherwise, false.</para>
    /// </returns>
    public override bool ChangePassword(string username, string oldPassword, string newPassword)
    {
      // verify current password
      IDocumentEnvelope<User> userDoc = GetUser(username);
      if (userDoc == null)
      {
        return false;
      }

      User user = userDoc.Value;

      // A wrong old password returns false without counting toward lockout. Neither approval nor
      // lockout is checked here.
      if (!CheckPassword(oldPassword, user.Password))
      {
        return false;
      }

      // save new password
      user.Password = EncodePassword(newPassword);
      DoWithStorage(storage => storage.Update(userDoc.Id, user),
        "ChangePassword");

      return true;
    }

    /// <summary>
    /// <para>Resets a user's password to a new, automatically generated password.</para>
    /// </summary>
    /// <param name="username">The user to reset the password for.</param>
    /// <param name="answer">The password answer for the specified user. This parameter is ignored by the <see cref="T:ActiveReports.Server.StorageSecurity.StorageMembershipProvider"/> class's implementation of this method.</param>
    /// <returns>
    /// <para>The new password for the specified user.</para>
    /// </returns>
    public override string ResetPassword(string username, string answer)
    {
      if (!EnablePasswordReset)
      {
        throw new NotSupportedException(Resources.PasswordResetNotEnabled);
      }

      // The password is generated before the user is looked up. Membership.GeneratePassword throws
      // ArgumentException if MinRequiredNonAlphanumericCharacters exceeds NewPasswordLength (8).
      // The answer parameter is never checked.
      string newPassword = Membership.GeneratePassword(NewPasswordLength, MinRequiredNonAlphanumericCharacters);
      IDocumentEnvelope<User> userDoc = GetUser(username);

      // An unknown user throws here instead of returning null.
      if (userDoc == null)
      {
        throw new MembershipPasswordException(Resources.ResetPasswordCanceledDueToUserNotFound);
      }

      // save new password
      userDoc.Value.Password = EncodePassword(newPassword);
      DoWithStorage(storage => storage.Update(userDoc.Id, userDoc.Value),
        "ResetPassword");

      // The caller receives the new password in plain text; only its encoded form is saved.
      return newPassword;
    }


    /// <summary>
    /// <para>Updates information about a user in the data source.</para>
    /// </summary>
    /// <param name="user">A <see cref="T:System.Web.Security.MembershipUser"/> object that represents the user to update and the updated information for the user.</param>
    public override void UpdateUser(MembershipUser user)
    {
      if (user == null)
      {
        throw new ArgumentNullException("user");
      }

      var userDoc = GetUser(user.UserName);

      if (userDoc == null)
      {
        throw new ProviderException(Resources.UserNotFound);
      }

      User storeUser = userDoc.Value;
      storeUser.Email = user.Email;
      storeUser.Comment = user.Comment;
      storeUser.IsApproved = user.IsApproved;
      storeUser.LastLoginTime = user.LastLoginDate;
      // Only these fields are copied from the MembershipUser. The stored name, password, failure
      // counters and user data are left as they are.
      storeUser.IsLockedOut = user.IsLockedOut;

      DoWithStorage(storage => storage.Update(userDoc.Id, storeUser),
        "UpdateUser");
    }


    /// <summary>
    /// <para>Verifies that the specified user name and password exist in the data source.</para>
    /// </summary>
    /// <param name="username">The name of the user to validate.</param>
    /// <param name="password">The password for the specified user.</param>
    /// <returns>
    /// <para>true if the specified username and password are valid; otherwise, false.</para>
    /// </returns>
    public override bool ValidateUser(string username, string password)
    {
      // Times here use DateTime.Now (local server time), the same clock the lockout window in
      // UpdateFailureCount compares against.
      IDocumentEnvelope<User> userInfo = GetUser(username);
      if (userInfo == null)
      {
        return false;
      }

      User user = userInfo.Value;

      if (CheckPassword(password, user.Password))
      {
        // A correct password for an unapproved or locked-out user returns false and leaves the
        // failure count untouched. Only a wrong password reaches UpdateFailureCount, even while
        // the user is locked out.
        if (user.IsApproved && !user.IsLockedOut)
        {
          // update LastLoginDate
          user.LastLoginTime = DateTime.Now;
          user.FailedPasswordAttempts = 0;
          DoWithStorage(storage => storage.Update(userInfo.Id, user),
            "ValidateUser");
          return true;
        }
      }
      else
      {
        UpdateFailureCount(userInfo);
      }

      return false;
    }

    private void UpdateFailureCount(IDocumentEnvelope<User> userInfo)
    {
      User user = userInfo.Value;

      // This is the time the current failure window closes: its start plus PasswordAttemptWindow
      // minutes.
      DateTime attemptWindowStart = user.FailedPasswordAttemptWindowStart.AddMinutes(PasswordAttemptWindow);
      // Example with the defaults (window 10, max 5): a failure at minute 0 sets the count to 1
      // and starts the window. Failures before minute 10 raise it to 2 through 5, and a sixth
      // inside the window locks the user. A failure after minute 10 starts over at 1. A count of
      // 0, as left by a successful login or an unlock, always opens a new window.
      if (user.FailedPasswordAttempts == 0
        || DateTime.Now > attemptWindowStart)
      {
        // First password failure or outside of PasswordAttemptWindow 
        // Start a new password failure count from 1 and a new window starting now
        user.FailedPasswordAttempts = 1;
        user.FailedPasswordAttemptWindowStart = DateTime.Now;
      }
      else
      {
        // Not the first password failure and inside of PasswordAttemptWindow
        user.FailedPasswordAttempts += 1;
        // The test is strictly greater, so MaxInvalidPasswordAttempts failures are tolerated and
        // the next one locks.
        if (user.FailedPasswordAttempts > MaxInvalidPasswordAttempts)
        {
          // Password attempts have exceeded the failure threshold. Lock out
          // the user.
          user.IsLockedOut = true;
          user.LastLockedOutTime = DateTime.Now;
        }
      }

      DoWithStorage(storage => storage.Update(userInfo.Id, user),
        "UpdateFailureCount");
    }

    /// <summary>
    /// <para>Unlocks the user.</para>
    /// </summary>
    /// <param name="userName">The user name to be unlocked.</param>
    /// <returns>
    /// <para>true if the user was successfully unlocked; otherwise, false.</para>
    /// </returns>
    public override bool UnlockUser(string userName)
    {
      IDocumentEnvelope<User> userDoc = GetUser(userName);
      if (userDoc == null)
      {
        // An unknown user throws rather than returning false, so this method only ever returns
        // true.
        throw new ProviderException(Resources.UserNotFound);
      }

      // LastLockedOutTime is kept. Resetting the count to 0 makes the next failure open a fresh
      // window.
      userDoc.Value.IsLockedOut = false;
      userDoc.Value.FailedPasswordAttempts = 0;
      DoWithStorage(storage => storage.Update(userDoc.Id, userDoc.Value), "UnlockUser");

      return true;
    }


    /// <summary>
    /// <para>Gets information from the data source for a user. Provides an option to update the last-activity date/time stamp for the user.</para>
    /// </summary>
    /// <param name="providerUserKey">The unique identifier from the membership data source for the user.</param>
    /// <param name="userIsOnline">true to update the last-activity date/time stamp for the user; false to return user information without updating the last-activity date/time stamp for the user.</param>
    /// <returns>
    /// <para>A <see cref="T:System.Web.Security.MembershipUser"/> object populated with the specified user's information from the data source.</para>
    /// </returns>
    public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
    {
      // Both GetUser overloads ignore userIsOnline; no activity time is written.
      string userId = Convert.ToString(providerUserKey, CultureInfo.InvariantCulture);

      IDocumentEnvelope<User> userInfo =
        DoWithStorage(storage => storage.Get<User>(userId));

      return userInfo == null ? null : ConvertToMembershipUser(userInfo);
    }

    /// <summary>
    /// <para>Gets information from the data source for a user.Provides an option to update the last-activity date/time stamp for the user.</para>
    /// </summary>
    /// <param name="username">The name of the user to get information for.</param>
    /// <param name="userIsOnline">true to update the last-activity date/time stamp for the user; false to return user information without updating the last-activity date/time stamp for the user.</param>
    /// <returns>
    /// <para>A <see cref="T:System.Web.Security.MembershipUser"/> object populated with the specified user's information from the data source.</para>
    /// </returns>
    public override MembershipUser GetUser(string username, bool userIsOnline)
    {
      IDocumentEnvelope<User> userInfo = GetUser(username);
      return userInfo == null ? null : ConvertToMembershipUser(userInfo);
    }

    /// <summary>
    /// <para>Gets the user name associated with the specified e-mail address.</para>
    /// </summary>
    /// <param name="email">The e-mail address to search for.</param>
    /// <returns>
    /// <para>The user name associated with the specified e-mail address. If no match is found, return null.</para>
    /// </returns>
    public override string GetUserNameByEmail(string email)
    {
      return DoWithStorage(storage =>
        storage.GetUserByEmail(email).IfNotNull(d =>
          d.Value.Name), "GetUserNameByEmail");
    }


    /// <summary>
    /// <para>Removes a user from the membership data source.</para>
    /// </summary>
    /// <param name="username">The name of the user to delete.</param>
    /// <param name="deleteAllRelatedData">true to delete data related to the user from the database; false to leave data related to the user in the database.</param>
    /// <returns>
    /// <para>true if the user was successfully deleted; otherwise, false.</para>
    /// </returns>
    public override bool DeleteUser(string username, bool deleteAllRelatedData)
    {
      IDocumentEnvelope<User> userDoc = GetUser(username);
      if (userDoc == null)
      {
        return false;
      }

      // deleteAllRelatedData is ignored.
      DoWithStorage(storage => storage.Delete<User>(userDoc.Id), "DeleteUser");

      return true;
    }


    /// <summary>
    /// <para>Gets a collection of all the users in the data source in pages of data.</para>
    /// </summary>
    /// <param name="pageIndex">The index of the page of results to return. <paramref name="pageIndex"/> is zero-based.</param>
    /// <param name="pageSize">The size of the page of results to return.</param>
    /// <param name="totalRecords">The total number of matched users.</param>
    /// <returns>
    /// <para>A <see cref="T:System.Web.Security.MembershipUserCollection"/> collection that contains a page of <paramref name="pageSize"/><see cref="T:System.Web.Security.MembershipUser"/> objects beginning at the page specified by <paramref name="pageIndex"/>.</para>
    /// </returns>
    public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
    {
      var result = new MembershipUserCollection();
      // Paging runs in memory over the whole collection, and totalRecords is the collection count.
      // Example: pageIndex 2 with pageSize 10 skips 20 users and returns users 21 to 30.
      IEnumerable<IDocumentEnvelope<User>> users = GetAll(out totalRecords);
      IEnumerable<MembershipUser> membershipUsers =
        users
          .Skip(pageSize * pageIndex)
          .Take(pageSize)
          .Select(ConvertToMembershipUser);

      foreach (MembershipUser membershipUser in membershipUsers)
      {
        result.Add(membershipUser);
      }

      return result;
    }


    /// <summary>
    /// <para>Gets a collection of membership users where the user name contains the specified user name to match.</para>
    /// </summary>
    /// <param name="usernameToMatch">The user name to search for.</param>
    /// <param name="pageIndex">The index of the page of results to return. <paramref name="pageIndex"/> is zero-based.</param>
    /// <param name="pageSize">The size of the page of results to return.</param>
    /// <param name="totalRecords">The total number of matched users.</param>
    /// <returns>
    /// <para>A <see cref="T:System.Web.Security.MembershipUserCollection"/> collection that contains a page of <paramref name="pageSize"/><see cref="T:System.Web.Security.MembershipUser"/> objects beginning at the page specified by <paramref name="pageIndex"/>.</para>
    /// </returns>
    public override MembershipUserCollection FindUsersByName(string usernameToMatch,
      int pageIndex, int pageSize, out int totalRecords)
    {
      // The matches are materialized once, so totalRecords and the returned page come from the
      // same result set.
      var matchedDocs = DoWithStorage(s =>
        s.Find<User>(userDoc => userDoc.Value.Name.IsLike(usernameToMatch)))
        .ToArray();

      totalRecords = matchedDocs.Length;

      var result = new MembershipUserCollection();
      foreach (var userDoc in matchedDocs.Skip(pageIndex * pageSize).Take(pageSize))
      {
        result.Add(ConvertToMembershipUser(userDoc));
      }

      return result;
    }


    /// <summary>
    /// Gets a collection of membership users where the e-mail address contains the specified e-mail address to match.
    /// </summary>
    /// <param name="emailToMatch">The e-mail address to search for.</param>
    /// <param name="pageIndex">The index of the page of results to return. <paramref name="pageIndex"/> is zero-based.</param>
    /// <param name="pageSize">The size of the page of results to return.</param>
    /// <param name="totalRecords">The total number of matched users.</param>
    /// <returns>
    /// <para>A <see cref="T:System.Web.Security.MembershipUserCollection"/> collection that contains a page of <paramref name="pageSize"/><see cref="T:System.Web.Security.MembershipUser"/> objects beginning at the page specified by <paramref name="pageIndex"/>.</para>
    /// </returns>
    public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
    {
      var matchedDocs = DoWithStorage(s =>
        s.Find<User>(userDoc => userDoc.Value.Email.IsLike(emailToMatch)))
        .ToArray();

      totalRecords = matchedDocs.Length;

      var result = new MembershipUserCollection();
      foreach (var userDoc in matchedDocs.Skip(pageIndex * pageSize).Take(pageSize))
      {
        result.Add(ConvertToMembershipUser(userDoc));
      }

      return result;
    }

    /// <summary>
    /// Indicates whether the membership provider is configured to allow users to retrieve their passwords
    /// </summary>
    /// <value>
    /// 	<c>true</c> if the membership provider is configured to retrieve users' passwords; otherwise, <c>false</c>.
    /// </value>
    public override bool EnablePasswordRetrieval
    {
      get { return _enablePasswordRetrieval; }
    }

    /// <summary>
    /// Indicates whether the membership provider is configured to allow user to reset their passwords
    /// </summary>
    /// <value>
    /// 	<c>true</c> if the membership provider supports password reset; otherwise, <c>false</c>.
    /// </value>
    public override bool EnablePasswordReset
    {
      get { return _enablePasswordReset; }
    }

    /// <summary>
    /// Indicates whether the membership provider is configured to require the user to answer a password question for password reset and retrieval
    /// </summary>
    /// <value><c>true</c> if current provider requires question and answer for getting/resetting a user's password; otherwise, <c>false</c>.</value>
    public override bool RequiresQuestionAndAnswer
    {
      get { return _requiresQuestionAndAnswer; }
    }

    /// <summary>
    /// Application name.
    /// </summary>
    public override string ApplicationName { get; set; }


    /// <summary>
    /// Number of invalid password or password-answer attempts allowed before the membership user is locked out
    /// </summary>
    /// <value>The max invalid password attempts.</value>
    public override int MaxInvalidPasswordAttempts
    {
      get { return _maxInvalidPasswordAttempts; }
    }


    /// <summary>
    /// The number of minutes in which a maximum number of MaxInvalidPasswordAttempts
    /// are allowed before the membership user is locked out.
    /// </summary>
    /// <value>The password attempt window.</value>
    public override int PasswordAttemptWindow
    {
      get { return _passwordAttemptWindow; }
    }

    /// <summary>
    /// Gets a value indicating whether the membership provider is configured to require a unique e-mail address for each user name.
    /// </summary>
    /// <value>
    /// 	<c>true</c> if the membership provider requires a unique e-mail address; otherwise, <c>false</c>.
    /// </value>
    public override bool RequiresUniqueEmail
    {
      get { return _requiresUniqueEmail; }
    }

    /// <summary>
    /// Indicates the format for storing passwords in the membership data store.
    /// </summary>
    /// <value>The provider's password format.</value>
    public override MembershipPasswordFormat PasswordFormat
    {
      get { return _passwordFormat; }
    }


    /// <summary>
    /// The minimum length required for passwords in this provider's data store.
    /// </summary>
    /// <value>The minimum required password length.</value>
    public override int MinRequiredPasswordLength
    {
      get { return _minRequiredPasswordLength; }
    }


    /// <summary>
    /// The minimum number of non-alphanumeric characters that must be present in passwords in this provider's data store.
    /// </summary>
    /// <value>The minimum required non-alphanumeric characters.</value>
    public override int MinRequiredNonAlphanumericCharacters
    {
      get { return _minRequiredNonAlphanumericCharacters; }
    }


    /// <summary>
    /// The regular expression that passwords must match to be accepted in this provider's data store.
    /// </summary>
    /// <value>The password strength regular expression.</value>
    public override string PasswordStrengthRegularExpression
    {
      get { return _passwordStrengthRegularExpression; }
    }


    #region IExtensibleMembershipProvider implementation

    /// <summary>
    /// <para>Gets the custom user data associated with the specified membership provider user from the data source.</para>
    /// </summary>
    /// <param name="username">The name of user to get data for.</param>
    /// <param name="key">Name of the data, associated with the user</param>
    public byte[] GetUserData(string username, string key)
    {
      IDocumentEnvelope<User> userDoc = GetUser(username);
      if (userDoc == null || userDoc.Value.UserData == null)
      {
        return null;
      }

      byte[] result;
      // A missing user, a user without data and a missing key all return null.
      if (!userDoc.Value.UserData.TryGetValue(key, out result))
      {
        return null;
      }

      return result;
    }


    private static Dictionary<string, byte[]> EmptyUserData
    {
      // Each call returns a new empty dictionary, so a caller that adds to it does not affect
      // other callers.
      get { return new Dictionary<string, byte[]>(0); }
    }

    /// <summary>
    /// <para>Finds user data associated with users where userame contains a specified name.</para>
    /// </summary>
    /// <param name="username">The username to match.</param>
    public IDictionary<string, byte[]> FindUserDataByName(string username)
    {
      if (username == null)
      {
        throw new ArgumentNullException("username");
      }

      IDocumentEnvelope<User> userDoc = GetUser(username);
      return userDoc == null ? EmptyUserData : userDoc.Value.UserData ?? EmptyUserData;
    }

    /// <summary>
    /// <para>Finds user data associated with users where data name corresponds to a specified key.</para>
    /// </summary>
    /// <param name="key">The key of the user data to return.</param>
    public IDictionary<string, byte[]> FindUserDataByKey(string key)
    {
      if (key == null)
      {
        throw new ArgumentNullException("key");
      }

      var keyvalues = DoWithStorage(s =>
        s.Find<User>(userDoc => userDoc.Value.UserData != null && userDoc.Value.UserData.ContainsKey(key)), "FindUserDataByKey");

      // The result is keyed by user name. The filter above guarantees UserData is non-null and
      // holds key, so the indexer finds it. CreateUser rejects duplicate names, which ToDictionary
      // would otherwise reject with ArgumentException.
      return keyvalues.ToDictionary(x => x.Value.Name, x => x.Value.UserData[key]);
    }

    /// <summary>
    /// <para>Inserts, updates, or deletes user data in the data source.</para>
    /// </summary>
    /// <param name="username">The name of the user to modify.</param>
    /// <param name="key">The key of the data to modify.</param>
    /// <param name="data">Data to translate to the data store. If <see langword="null"/>, corresponding key/value pair will be removed</param>
    public void UpdateUserData(string username, string key, byte[] data)
    {
      if (username == null)
      {
        throw new ArgumentNullException("username");
      }

      IDocumentEnvelope<User> userDoc = GetUser(username);
      if (userDoc == null)
      {
        throw new ProviderException(Resources.UserNotFound);
      }

      User user = userDoc.Value;
      if (user.UserData == null)
      {
        // The dictionary is created on demand, so even removing a key from a user without data
        // saves an empty dictionary.
        user.UserData = new Dictionary<string, byte[]>(1);
      }

      if (data == null)
      {
        // Removing an absent key is a no-op, but the document is still updated.
        user.UserData.Remove(key);
      }
      else
      {
        user.UserData[key] = data;
      }
      DoWithStorage(storage => storage.Update(userDoc.Id, user), "UpdateUserData");
    }

    #endregion

    #region Password Format Support

    private bool CheckPassword(string password, string dbpassword)
    {
      // Check the password depending on password format in the provider
      string given = password;
      string expected = dbpassword;

      switch (PasswordFormat)
      {
        case MembershipPasswordFormat.Encrypted:
          // Encrypted values are decrypted and compared with the plain given password.
          expected = UnEncodePassword(dbpassword);
          break;
        case MembershipPasswordFormat.Hashed:
          // Hashes cannot be reversed, so the given password is hashed with the salt taken from
          // the stored value and the two encoded strings are compared.
          given = EncodePassword(password, dbpassword);
          break;
        default:
          break;
      }

      // The comparison is ordinal, so it is case-sensitive and culture-independent.
      return string.Equals(given, expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Encrypt or Hash a password depending on provider password format
    /// </summary>
    /// <param name="password">password to be encoded</param>
    /// <param name="stored">a hashed password whose salt is used; none for a new salt</param>
    /// <returns>encoded password value</returns>
    private string EncodePassword(string password, string stored = null)
    {
      // A null password is encoded as the empty string, so null and empty passwords produce
      // matching values.
      if (password == null)
      {
        password = "";
      }

      string encodedPassword = password;
      switch (PasswordFormat)
      {
        case MembershipPasswordFormat.Encrypted:
          // This uses the base class's EncryptPassword on the UTF-8 bytes and stores the result as
          // Base64.
          encodedPassword = Convert.ToBase64String(EncryptPassword(Encoding.UTF8.GetBytes(password)));
          break;
        case MembershipPasswordFormat.Hashed:
          // A salted PBKDF2 hash, kept as "salt:hash". A stored value without a salt is an older
          // unsalted HMAC, which is still checked as such.
          if (stored != null && !stored.Contains(":"))
          {
            // Values without a colon are checked with HMAC-SHA1 over the UTF-8 password, keyed by
            // the UTF-8 bytes of EncryptionKey. Such values are never written again.
            // ChangePassword and ResetPassword encode without a stored value, so a change or reset
            // moves the user to the salted format, while ValidateUser leaves the old value in
            // place.
            var hmac = new HMACSHA1 {Key = Encoding.UTF8.GetBytes(EncryptionKey)};
            encodedPassword = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(password)));
            break;
          }
          // For a check, the salt is the Base64 text before the colon of the stored value, so the
          // same password and salt give the same hash. For a new password, a fresh 16-byte random
          // salt is drawn below.
          var salt = stored == null ? new byte[16] : Convert.FromBase64String(stored.Split(':')[0]);
          if (stored == null)
          {
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
          }
          using (var kdf = new Rfc2898DeriveBytes(password, salt, PasswordHashIterations, HashAlgorithmName.SHA256))
          {
            // The stored form is Base64(salt) + ":" + Base64(32-byte PBKDF2-SHA256 output). A
            // 16-byte salt encodes to 24 characters and the 32-byte hash to 44, so values are 69
            // characters long. Base64 never contains ':', which is what lets the split above and
            // the legacy test find the salt.
            encodedPassword = Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(kdf.GetBytes(32));
          }
          break;
        case MembershipPasswordFormat.Clear:
          break;
        default:
          throw new ProviderException(Resources.PasswordFormatNotSupported);
      }
      return encodedPassword;
    }

    /// <summary>
    /// Decrypt and encrypted passwrod
    /// </summary>
    /// <param name="encodedPassword">encoded password</param>
    /// <returns>original password</returns>
    private string UnEncodePassword(string encodedPassword)
    {
      string password = encodedPassword;

      switch (PasswordFormat)
      {
        case MembershipPasswordFormat.Encrypted:
          password = Encoding.UTF8.GetString(DecryptPassword(Convert.FromBase64String(password)));
          break;
        case MembershipPasswordFormat.Clear:
          break;
        case MembershipPasswordFormat.Hashed:
          // Hashed values are one-way, so recovering the original is refused.
          throw new ProviderException(Resources.HashedPasswordCannotBeUnencoded);
        default:
          throw new ProviderException(Resources.PasswordFormatNotSupported);
      }

      return password;
    }


    #endregion

    #region Helper methods

    private IDocumentEnvelope<User> GetUser(string name)
    {
      return DoWithStorage(s => s.GetUserByName(name), "GetUser");
    }

    private MembershipUser ConvertToMembershipUser(IDocumentEnvelope<User> userInfo)
    {
      User user = userInfo.Value;
      // No password-change time is stored, so Created is reported as the password-change date.
      // LastLoginTime doubles as the last-activity date, and the question is always empty.
      return new MembershipUser(
        Name,
        user.Name,
        userInfo.Id, // provider user key 
        user.Email,
        "", // for question
        user.Comment,
        user.IsApproved,
        user.IsLockedOut,
        userInfo.Created,
        user.LastLoginTime, // update
        user.LastLoginTime,
        userInfo.Created, // create password change date
        user.LastLockedOutTime
        );
    }

    private IEnumerable<IDocumentEnvelope<User>> GetAll(out int totalCount)
    {
      var data = DoWithStorage(s =>
        s.GetCollection<User>(),
        "GetAll");
      totalCount = data.Count;
      return data.Find();
    }


    /// <summary>
    /// T is inferred from the default value, which fixes the target type of the conversion.
    /// </summary>
    private static T GetConfigValue<T>(string configValue, T defaultValue)
    {
      if (string.IsNullOrEmpty(configValue))
      {
        return defaultValue;
      }

      return (T)Convert.ChangeType(configValue, typeof(T), CultureInfo.InvariantCulture);
    }

    #endregion

    #region DoWithStorage

    /// <summary>
    /// Every storage failure is logged with the calling method's name and rethrown as a
    /// ProviderException that carries the original as its inner exception. Calls made without a
    /// name log an empty method name.
    /// </summary>
    private void DoWithStorage(Action<IDocumentSession> action, string methodName = "")
    {
      try
      {
        action(Store);
      }
      catch (Exception e)
      {
        EventLogger.Write(e, methodName, DefaultName);
        throw new ProviderException(string.Format(Resources.CommunicationError, e.Message), e);
      }
    }

    /// <summary>
    /// This applies the same wrapping as the void overload, for calls that return a value.
    /// </summary>
    private T DoWithStorage<T>(Func<IDocumentSession, T> action, string methodName = "")
    {
      try
      {
        return action(Store);
      }
      catch (Exception e)
      {
        EventLogger.Write(e, methodName, DefaultName);
        throw new ProviderException(string.Format(Resources.CommunicationError, e.Message), e);
      }
    }

    #endregion
  }
}
