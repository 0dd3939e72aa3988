// Stand-in for the server's table rows (Privobex.BuildMaster.Data.Tables): one class per table, one property per column.
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class DeploymentPlans
    {
        public int DeploymentPlan_Id { get; set; }
        public int? Application_Id { get; set; }
        public string DeploymentPlan_Name { get; set; }
        public byte[] OtterScript_Bytes { get; set; }
    }

    public sealed class DeploymentPlanActionGroups_Extended
    {
        public int DeploymentPlan_Id { get; set; }
        public int DeploymentPlanActionGroup_Sequence { get; set; }
        public int ActionGroup_Id { get; set; }
        public string ActionGroup_Name { get; set; }
        public string ActionGroup_Description { get; set; }
        public char Active_Indicator { get; set; } = 'Y';
        public char Parallel_Indicator { get; set; } = 'N';
        public string Predicate_Configuration { get; set; }
        public int? Server_Id { get; set; }
        public string Server_Name { get; set; }
        public string Server_Variable_Name { get; set; }
        public int? Deployable_Id { get; set; }
        public string Deployable_Name { get; set; }
        public string Referenced_Application_Name { get; set; }
    }

    public sealed class ActionGroupActions_Extended
    {
        public int ActionGroup_Id { get; set; }
        public int Action_Sequence { get; set; }
        public string Action_Configuration { get; set; }
        public char Active_Indicator { get; set; } = 'Y';
        public int Retry_Count { get; set; }
        public bool ResumeNextOnFailure_Indicator { get; set; }
        public bool LogFailureAsWarning_Indicator { get; set; }
        public int? Server_Id { get; set; }
        public string Server_Name { get; set; }
        public string Server_Variable_Name { get; set; }
        public string Target_Server_Name { get; set; }
        public string Target_Server_Variable_Name { get; set; }
        public string Configuration_Profile_Name { get; set; }
    }

    public sealed class Applications_Extended
    {
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public int? IssueTracking_Provider_Id { get; set; }
        public string IssueTrackerConnection_Configuration { get; set; }
    }

    public sealed class Releases_Extended
    {
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public long Release_Sequence { get; set; }
        public int? Workflow_Id { get; set; }
        public string Workflow_Name { get; set; }
    }

    public sealed class ReleaseDeployables_Extended
    {
        public int Application_Id { get; set; }
        public string Release_Number { get; set; }
        public int Deployable_Id { get; set; }
        public string Deployable_Name { get; set; }
        public int? Referenced_Application_Id { get; set; }
        public string Referenced_Application_Name { get; set; }
        public string InclusionType_Code { get; set; } = Domains.DeployableInclusionTypes.Included;
    }

    public sealed class ReleaseConfigurationFiles
    {
        public int Application_Id { get; set; }
        public string Release_Number { get; set; }
        public int ConfigurationFile_Id { get; set; }
        public int Version_Number { get; set; }
    }

    public sealed class ConfigurationFiles_Extended
    {
        public int ConfigurationFile_Id { get; set; }
        public int Application_Id { get; set; }
        public int? Deployable_Id { get; set; }
        public string Deployable_Name { get; set; }
        public string ConfigurationFile_Name { get; set; }
        public string FilePath_Text { get; set; }
    }

    public sealed class ConfigurationFileVersions
    {
        public int ConfigurationFile_Id { get; set; }
        public string Instance_Name { get; set; }
        public int Version_Number { get; set; }
        public byte[] File_Bytes { get; set; }
    }

    public sealed class BuildExecutions_Extended
    {
        public int Execution_Id { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public string Release_Number { get; set; }
        public string Build_Number { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public int? Workflow_Id { get; set; }
        public string Workflow_Name { get; set; }
        public int Initial_DeploymentPlan_Id { get; set; }
        public bool Rollback_Indicator { get; set; }
        public bool Reexecution_Indicator { get; set; }
        public bool ContingentPromotion_Indicator { get; set; }
        public string ExecutionStatus_Code { get; set; } = Domains.ExecutionStatus.Pending;
        public string CreatedBy_User_Name { get; set; }
        public DateTime CreatedOn_Date { get; set; }
        public DateTime? Completed_Date { get; set; }
    }

    public sealed class ExecutionLogScopes
    {
        public int Execution_Id { get; set; }
        public int Scope_Sequence { get; set; }
        public int? Parent_Scope_Sequence { get; set; }
        public string Scope_Name { get; set; }
        public DateTime Start_Date { get; set; }
        public DateTime? End_Date { get; set; }
    }

    public sealed class ExecutionLogEntries
    {
        public int Execution_Id { get; set; }
        public int Scope_Sequence { get; set; }
        public int Entry_Sequence { get; set; }
        public int LogEntry_Level { get; set; }
        public string LogEntry_Text { get; set; }
        public DateTime LogEntry_Date { get; set; }
    }

    public sealed class ExecutionManualActions
    {
        public int Execution_Id { get; set; }
        public int ManualAction_Sequence { get; set; }
        public string Assigned_Principal_Name { get; set; }
        public string Task_Name { get; set; }
        public string Task_Description { get; set; }
        public string Completed_User_Name { get; set; }
    }

    public sealed class Artifacts
    {
        public int Application_Id { get; set; }
        public string Release_Number { get; set; }
        public string Build_Number { get; set; }
        public int? Deployable_Id { get; set; }
        public string Artifact_Name { get; set; }
        public int Execution_Id { get; set; }
        public DateTime Created_Date { get; set; }
    }

    public sealed class VariableValues
    {
        public string Variable_Name { get; set; }
        public string Value_Text { get; set; }
        public int? Environment_Id { get; set; }
        public int? Server_Id { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public int? Application_Id { get; set; }
        public int? Deployable_Id { get; set; }
        public string Release_Number { get; set; }
        public string Build_Number { get; set; }
        public int? Execution_Id { get; set; }
    }

    public sealed class Providers
    {
        public int Provider_Id { get; set; }
        public string Provider_Name { get; set; }
        public string ProviderType_Code { get; set; }
        public string Provider_Configuration { get; set; }
        public int? Application_Id { get; set; }
        public int? Environment_Id { get; set; }
    }

    public sealed class Servers
    {
        public int Server_Id { get; set; }
        public string Server_Name { get; set; }
        public int? Environment_Id { get; set; }
    }

    public sealed class ExtensionConfigurations
    {
        public int ExtensionConfiguration_Id { get; set; }
        public string Extension_Name { get; set; }
        public string Profile_Name { get; set; }
    }

    public sealed class DatabaseChangeScripts
    {
        public int Script_Id { get; set; }
        public int Application_Id { get; set; }
        public int? Deployable_Id { get; set; }
        public string Release_Number { get; set; }
        public long Numeric_Release_Number { get; set; }
        public string Script_Name { get; set; }
        public string Script_Text { get; set; }
    }

    public sealed class DatabaseChangeScriptExecutions
    {
        public int Script_Id { get; set; }
        public int DatabaseProvider_Id { get; set; }
        public int Execution_Id { get; set; }
        public bool Success_Indicator { get; set; }
        public string ExecutionDetails_Text { get; set; }
        public DateTime Executed_Date { get; set; }
    }

    public sealed class Issues
    {
        public int Issue_Id { get; set; }
        public int Application_Id { get; set; }
        public string Release_Number { get; set; }
        public string IssueStatus_Name { get; set; }
        public bool BuildMasterIssue_Indicator { get; set; } = true;
        public bool Closed_Indicator { get; set; }
        public string Closed_Build_Number { get; set; }
    }
}
