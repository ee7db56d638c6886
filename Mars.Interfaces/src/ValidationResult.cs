namespace Mars.Interfaces.Model
{
	/// <summary>
	/// One problem found when a config is checked against the model description.
	/// </summary>
	public class ValidationResult
	{
		public ValidationResult(string message, TypeMapping mapping = null, TypeElement type = null)
		{
			Message = message;
			Mapping = mapping;
			Type = type;
		}

		public string Message { get; }

		public TypeMapping Mapping { get; }

		public TypeElement Type { get; }

		public override string ToString() => Message;
	}
}
