/*
 * Confirms who is running the task in one of three ways, chosen by the binder's settings. If a
 * user name is configured, it only has to match the current Windows user, and no dialog is shown.
 * Otherwise an AuthenticateBox dialog asks for credentials. When a stored password is configured,
 * the typed password must equal it. When none is configured, the typed user name and password are
 * checked by Core.Authenticate.AuthenticateUser. Each failed check throws an ActivityException
 * with its own error code. An abort during the dialog is passed to the box and then raised as
 * AmAbortException.
 */
using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Activities.Security;
using AutoMate.Plugins.Advanced.Binders.Security;
using AutoMate.Plugins.Advanced.Runtime.Dialogs;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Advanced;
using System;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.Security
{
    /// <summary>
    /// Define how the Authenticate runtime executes
    /// </summary>
    [ActivityRuntime(Executes = typeof(AuthenticateActivity))]
    public class AuthenticateRuntime : ActivityRuntime
    {
        /// <summary>
        /// Authenticate Activity Runtime
        /// </summary>
        public AuthenticateRuntime()
        {
            // The handler is attached at construction so that an abort raised while the dialog is
            // open can reach the box.
            TaskAborting += AuthenticateRuntime_TaskAborting;
        }

        private AuthenticateBox AuthenticateBox { get; set; }

        private void AuthenticateRuntime_TaskAborting(object sender, AbortEventArgs args)
        {
            // The box is null until the dialog branch runs, and an abort may arrive before that
            // point.
            if (AuthenticateBox != null)
                AuthenticateBox.IsTaskAborting = true;
        }

        /// <summary>
        /// Validate user account or password inputed against local machine credentials. 
        /// </summary>
        /// <param name="args"></param>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as AuthenticateBinder;

            //(1)AuthenticateUser
            if (!string.IsNullOrEmpty(binder.UserName))
            {
                string userName = binder.UserName;
                // The comparison ignores case, so "ADMIN" matches "admin". The configured password
                // is not consulted on this path.
                if (!userName.Equals(System.Environment.UserName, StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ActivityException(AdvancedErrors.SecurityUserNotLoggedOn,
                        string.Format(R.ErrorUserNotLoggedOn_f, userName));
                }
                Log(R.AuthenticateUser, userName);
            }
            else
            {
                bool isPasswordSet = false;
                string storedPassword = string.Empty;

                // isPasswordSet is passed to the dialog and also selects the password-only check
                // below.
                if (!string.IsNullOrEmpty(binder.Password))
                {
                    isPasswordSet = true;
                    storedPassword = binder.Password;
                }

                string enteredUserName = string.Empty;
                string enteredPassword = string.Empty;

                AuthenticateBox = new AuthenticateBox(isPasswordSet);
                AuthenticateBox.ShowDialog();

                // If the dialog is not confirmed with OK, both values stay empty, which leads to a
                // "not entered" error further down.
                if (AuthenticateBox.IsOKClicked)
                {
                    enteredUserName = AuthenticateBox.EnteredUsername;
                    enteredPassword = AuthenticateBox.EnteredPassword;
                }

                // The entered values are read before CleanUp is called.
                AuthenticateBox.CleanUp();

                // The abort is checked before validation, so an aborted task ends with
                // AmAbortException rather than a missing-credentials error.
                if (IsTaskAborting)
                    throw new AmAbortException();


                //(2)AuthenticatePassword
                if (isPasswordSet)
                {
                    if (string.IsNullOrEmpty(enteredPassword))
                    {
                        throw new ActivityException(AdvancedErrors.SecurityNewPwdNotEntered, R.ErrorPasswordNotEntered);
                    }

                    // This is an exact, case-sensitive match, so "Secret" does not equal "secret".
                    if (!storedPassword.Equals(enteredPassword))
                    {
                        throw new ActivityException(AdvancedErrors.SecurityIncorrectPassword, R.ErrorIncorrectPassword);
                    }

                    Log(R.AuthenticatePwd);
                }
                else // (3) AuthenticateUserPassword
                {
                    // Both fields are required, and leaving either one empty produces the same
                    // combined error.
                    if (!string.IsNullOrEmpty(enteredUserName) && !string.IsNullOrEmpty(enteredPassword))
                    {
                        if (!Advanced.Core.Authenticate.AuthenticateUser(enteredUserName, enteredPassword))
                        {
                            throw new ActivityException(AdvancedErrors.SecurityLogonFailureInvalidUserNameOrPassword, R.ErrorInvalidUsernameOrPwd);
                        }
                        Log(R.AuthenticateUserPwd);
                    }
                    else
                    {
                        throw new ActivityException(AdvancedErrors.SecurityUserNameAndPasswordNotEntered, R.ErrorUsernamePasswordNotEntered);
                    }
                }
            }
        }
    }
}
