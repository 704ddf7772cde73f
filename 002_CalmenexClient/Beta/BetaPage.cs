/*
 * Names every page of the beta flow, from startup, environment and cable checks through login to
 * `Ready`, `Paused` and `Closed`, plus the form's input fields.
 */
using Calmenex.Engine;

namespace Calmenex.Beta;

enum BetaPage
{
    Starting, DuplicateInstance, EnvironmentCheck, CableConsent, CableInstalling, CableRebootRequired,
    CableFailed, CableConflict, EnvironmentProblem, ManualRouting, ServiceInformation, UpdateRequired,
    InvitationLogin, AccountLoading, Ready, Paused, Closed
}

enum BetaInputField { Form, Account, Password, Confirmation, Invitation, OldPassword, NewPassword, NewConfirmation }
