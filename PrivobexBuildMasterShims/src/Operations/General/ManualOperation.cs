/*
 * Pauses a pipeline execution until a manual task is marked complete. The assigned name is
 * resolved to one user or to a group's members. A task record is then stored, and optionally one
 * HTML email goes to every assignee with an address. Finally the record is polled once a second
 * until a completing user name comes back. Nothing is recorded or sent when the name resolves to
 * nobody, so no task exists that nobody could complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading.Tasks;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Shims.Operations.General
{
    [OperationProperties("Manual Operation", "Halts the execution until an individual or group completes a specified task.")]
    [Tag("buildmaster"), Tag("general")]
    [ScriptAlias("Perform-ManualOperation")]
    public sealed class ManualOperation : ExecuteOperation
    {
        [Required]
        [ScriptAlias("Name")]
        public string TaskName { get; set; }

        [ScriptAlias("Description")]
        public string TaskDescription { get; set; }

        /// <summary>
        /// May name either a single user or a group in the configured user directory.
        /// </summary>
        [Required]
        [ScriptAlias("AssignedTo")]
        public string AssignedToPrincipal { get; set; }

        /// <summary>
        /// When false (the default for a bool), no email is attempted and the operation only waits.
        /// </summary>
        [ScriptAlias("SendEmail")]
        public bool SendEmailNotifications { get; set; }

        /// <summary>
        /// Reads the raw configuration values keyed by property name, not the typed properties, so
        /// it can describe an operation before those are bound.
        /// </summary>
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Wait for ",
                    new Hilite((string)config["AssignedToPrincipal"]),
                    " to complete task ",
                    new Hilite((string)config["TaskName"])
                ),
                new RichDescription(
                    "and ",
                    Util.Bool.ParseF((string)config[nameof(this.SendEmailNotifications)]) ? "send email notifications" : "do not send email notifications"
                )
            );
        }

        public async override Task ExecuteAsync(IOperationExecutionContext context)
        {
            this.LogInformation($"Task \"{this.TaskName}\" assigned to principal \"{this.AssignedToPrincipal}\".");
            this.LogInformation("Execution will pause until the task has been marked as performed or the execution is canceled.");

            // Materialised once, so the directory lookup runs a single time and the same users are
            // both counted and emailed.
            var users = this.GetUsersAssignedToTask().ToArray();
            if (users.Length == 0)
            {
                this.LogError($"The principal \"{this.AssignedToPrincipal}\" assigned to the \"{this.TaskName}\" task could not be found.");
                this.LogError("If the specified principal is a group, this means that no users were found in the group.");
                return;
            }

            // The returned sequence identifies this task within the execution and is the key the
            // completion poll uses.
            int sequence = StoredProcs.Executions_CreateOrUpdateManualAction(context.ExecutionId, null, this.AssignedToPrincipal, this.TaskName, this.TaskDescription, null).Execute().Value;

            if (this.SendEmailNotifications)
            {
                // Awaited before the wait begins, so assignees are notified before polling starts.
                await this.SendNotifications(context, users);
            }

            string completedUser = await this.DelayUntilTaskComplete(context, sequence);

            this.LogInformation($"The \"{this.TaskName}\" task has been marked complete by \"{completedUser}\".");
        }

        /// <summary>
        /// Yields nothing for an unknown name, a one-element array for a user, and otherwise treats
        /// the principal as a group and returns its members.
        /// </summary>
        private IEnumerable<IUserDirectoryUser> GetUsersAssignedToTask()
        {
            var directory = WebUserContext.GetUserDirectory(CoreExConfig.UserDirectoryId);

            var principal = directory.TryGetPrincipal(this.AssignedToPrincipal);
            if (principal == null)
                return Enumerable.Empty<IUserDirectoryUser>();

            var user = principal as IUserDirectoryUser;
            if (user != null)
                return new[] { user };

            // An empty group gives an empty sequence, which ExecuteAsync reports as not found.
            return directory.GetGroupMembers(principal.Name);
        }
        /// <summary>
        /// Any non-empty user name from the completion check ends the loop. For example, if the
        /// task is finished 3.5 seconds after the first check, there are four queries and the
        /// fourth returns the name. Cancellation makes Task.Delay throw OperationCanceledException,
        /// which leaves the loop by exception instead of returning a name.
        /// </summary>
        private async Task<string> DelayUntilTaskComplete(IOperationExecutionContext context, int sequence)
        {
            while (true)
            {
                string completedUserName = StoredProcs.Executions_IsManualActionComplete(context.ExecutionId, sequence, null).Execute();
                if (!string.IsNullOrEmpty(completedUserName))
                    return completedUserName;

                await Task.Delay(1000, context.CancellationToken);
            }
        }
        private async Task SendNotifications(IOperationExecutionContext context, IUserDirectoryUser[] users)
        {
            string body;

            // First() throws if the release or execution row is not found. This is outside the try
            // below, so that failure is not turned into a warning.
            var release = StoredProcs.Releases_GetRelease(context.ApplicationId, context.ReleaseNumber).Execute().Releases_Extended.First();

            var execution = StoredProcs.Builds_GetExecution(context.ExecutionId).Enumerate().First();

            using (var resource = typeof(ManualOperation).Assembly.GetManifestResourceStream(typeof(ManualOperation).FullName + "EmailTemplate.html"))
            {
                // Text from users and the database is HTML-encoded because it is inserted into an
                // HTML body. Fallback words stand in for a missing description, creator or
                // environment.
                var templateArgs = new Dictionary<string, string>
                    {
                        { "TaskName", WebUtility.HtmlEncode(this.TaskName) },
                        { "TaskDescription", WebUtility.HtmlEncode(Util.CoalesceStr(this.TaskDescription, "not specified")) },
                        { "ApplicationName", WebUtility.HtmlEncode(release.Application_Name) },
                        { "ReleaseName", WebUtility.HtmlEncode(release.Release_Name) },
                        { "CreatedByUser", WebUtility.HtmlEncode(Util.CoalesceStr(execution.CreatedBy_User_Name, "SYSTEM")) },
                        { "CreatedDate", WUtil.FormatUtcDateTime(execution.CreatedOn_Date) },
                        { "WorkflowName", WebUtility.HtmlEncode(release.Workflow_Name) },
                        { "CurrentEnvironment", WebUtility.HtmlEncode(execution.Environment_Name ?? "not applicable") },
                        { "BaseUrl", CoreExConfig.BuildMaster_BaseUrl },
                        { "ExecutionId", context.ExecutionId.ToString() }
                    };

                body = Templating.Apply(resource, templateArgs);
            }

            using (var client = new BuildMasterSmtpClient())
            using (var email = new MailMessage())
            {
                email.From = new MailAddress(CoreExConfig.EmailFromAddress);
                email.Subject = "A manual action requires your attention: " + this.TaskName;
                email.Body = body;
                email.IsBodyHtml = true;

                // The logo is attached to the HTML view as a linked resource with a fixed content
                // ID, so the body can refer to it inline by that ID.
                var view = AlternateView.CreateAlternateViewFromString(email.Body, new ContentType("text/html"));
                var resource = new LinkedResource(typeof(EmailNotifierBase).Assembly.GetManifestResourceStream("Privobex.BuildMaster.Extensibility.Notifiers.BuildMasterHeaderLogo.png"))
                {
                    ContentId = "BuildMasterLogo",
                    ContentType = new ContentType("image/png")
                };
                view.LinkedResources.Add(resource);
                email.AlternateViews.Add(view);
                // All addresses go on one message, so each recipient sees the others. Users
                // without an address are only logged at debug level.
                foreach (var user in users)
                {
                    if (string.IsNullOrEmpty(user.EmailAddress))
                    {
                        this.LogDebug($"Manual task is assigned to \"{user.Name}\", but no email address is associated with the user account.");
                    }
                    else
                    {
                        email.To.Add(user.EmailAddress);
                    }
                }

                // A send failure is downgraded to a warning, so the execution still goes on to
                // wait for the task even when nobody was told.
                try
                {
                    if (email.To.Count > 0)
                    {
                        this.LogDebug("Sending manual task notification email to: " + email.To);
                        await client.SendMailAsync(email);
                    }
                    else
                    {
                        this.LogDebug("There are no users with email addresses, therefore no manual task notification emails were sent.");
                    }
                }
                catch (Exception ex)
                {
                    this.LogWarning($"Could not send manual task notification email to user or users \"{email.To}\", the underlying error message was: {ex.Message}");
                }
            }
        }
    }
}
