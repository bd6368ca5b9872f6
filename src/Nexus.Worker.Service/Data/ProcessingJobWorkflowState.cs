namespace Nexus.Worker.Service.Data;

/// <summary>
/// Names of the free-text ProcessingJob.State values that queries compare against.
/// </summary>
public static class ProcessingJobWorkflowState
{
	public const string Processing = "Processing";
	public const string Uploading = "Uploading";
}
