using DLib;
using System.Threading;
using System.Windows.Forms;

namespace BelvaNia
{
	/// <summary>
	///			 OPOS 裝置控制器的基底類別。
	/// </summary>
internal abstract class DeviceControllerOPOSBase : DeviceControllerBase
{
	#region Fields
	/// <summary>
	///			上一次執行錯誤的錯誤碼。
	/// </summary>
	protected ushort						usLastError;

	/// <summary>
	///			上一次執行錯誤的錯誤字串。
	/// </summary>
	protected string						strLastError				= string.Empty;

	/// <summary>
	///			正在執行的命令。
	/// </summary>
	protected CommandType					executingCommand;
	#endregion

	#region Field Properties
	/// <summary>
	///			當裝置發生錯誤時激發的 delegate。
	/// </summary>
	/// <param name="sender">
	///			當發生錯誤時的主體。
	/// </param>
	/// <param name="e">
	///			ErrorOccurredEventArgs 包含了錯誤的詳細資訊。
	/// </param>
	public override event ErrorOccurredDelegate ErrorOccurred;

	/// <summary>
	///			執行動作時激發的 delegate。
	/// </summary>
	/// <param name="sender">
	///			執行動作後的主體。
	/// </param>
	/// <param name="e">
	///			CommandExecutedEventArgs 包含了執行動作的詳細資訊。
	/// </param>
	public override event CommandExecutedDelegate CommandExecuted;

	/// <summary>
	///			裝置狀態改變時激發的 delegate。
	/// </summary>
	/// <param name="sender">
	///			發生此事件的主體。
	/// </param>
	/// <param name="e">
	///			UnitEventArgs 包含了裝置狀態改變的資訊。
	/// </param>
	public override event UnitEventDelegate UnitEvent;

	/// <summary>
	///			每次檢查認可券完成時激發的 delegate。
	/// </summary>
	/// <param name="sender">
	///			發生此事件的主體。
	/// </param>
	/// <param name="e">
	///			NoteProcessedEventArgs 包含了本次檢查的結果詳細資訊。
	/// </param>
	public override event NoteProcessedDelegate NoteProcessed;
	#endregion

	/// <summary>
	///			DeviceControllerOPOSBase class constructor。
	/// </summary>
	protected DeviceControllerOPOSBase()
	{
	}

	/// <summary>
	///			激發  ErrorOccurred 事件。
	/// </summary>
	/// <param name="e">
	///			 ErrorOccurredEventArgs，包含 ErrorOccurred 事件相關的資訊。
	/// </param>
	protected void InvokeErrorOccurredEvent(ErrorOccurredEventArgs e)
	{
		new Thread(
			delegate()
			{
				// The subscriber list is read when the thread runs, not when this method is
				// called, so only handlers attached by then are invoked.
				if (ErrorOccurred != null)
					ErrorOccurred(this, e);
			}).Start();
	}

	/// <summary>
	///			激發  CommandExecuted 事件。
	/// </summary>
	/// <param name="e">
	///			CommandExecutedEventArgs，包含 CommandExecuted 事件相關的資訊。
	/// </param>
	protected void InvokeCommandExecutedEvent(CommandExecutedEventArgs e)
	{
		// 清除已執行完畢之指令
		if ((executingCommand & e.CommandType) > 0)
			this.executingCommand ^= e.CommandType;

		// 清除先前錯誤訊息
		this.usLastError = 0;
		// The error state is reset on the calling thread before the handler thread starts, so
		// CommandExecuted handlers find no earlier error recorded.
		this.strLastError = string.Empty;

		// A new thread is started per call, so this method returns before handlers run, and
		// handlers of successive events may run at the same time or out of order.
		new Thread(
			delegate()
			{
				if (CommandExecuted != null)
					CommandExecuted(this, e);
			}).Start();
	}

	/// <summary>
	///			激發  UnitEvent 事件。
	/// </summary>
	/// <param name="e">
	///			UnitEventArgs，包含 UnitEvent 事件相關的資訊。
	/// </param>
	protected void InvokeUnitEvent(UnitEventArgs e)
	{
		// Handlers run on a worker thread, not the thread that raised the event.
		new Thread(
			delegate()
			{
				if (UnitEvent != null)
					UnitEvent(this, e);
			}).Start();
	}

	/// <summary>
	///			激發  NoteProcessed 事件。
	/// </summary>
	/// <param name="e">
	///			NoteProcessedEventArgs，包含 NoteProcessed 事件相關的資訊。
	/// </param>
	protected void InvokeNoteProcessedEvent(NoteProcessedEventArgs e)
	{
		new Thread(
			delegate()
			{
				if (NoteProcessed != null)
					NoteProcessed(this, e);
			}).Start();
	}
}
}
