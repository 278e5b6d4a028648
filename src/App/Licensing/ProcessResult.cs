/*
 * Holds one tool run's exit code and combined text; exit code zero counts as success.
 */
namespace App.Licensing
{
	internal sealed class ProcessResult
	{
		public int ExitCode
		{
			get;
			set;
		}

		public string Output
		{
			get;
			set;
		}

		public bool Succeeded
		{
			get
			{
				return ExitCode == 0;
			}
		}
	}
}
