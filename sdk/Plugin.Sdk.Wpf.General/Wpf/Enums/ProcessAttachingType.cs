namespace Plugin.Sdk.Wpf.Enums
{
	/// <summary>К чему привязывается окно диалога (чьим дочерним окном оно становится).</summary>
	public enum ProcessAttachingType
	{
		/// <summary>К главному окну текущего процесса.</summary>
		ToCurrentProcess,

		/// <summary>К главному окну указанного процесса, а без него — к последнему открытому окну диалога.</summary>
		Custom
	}
}
