using System.Collections.Generic;

namespace BelvaNia {
	/// <summary>
	/// Keeps track of the commands that the controllers are executing and the result
	/// of the controller command execution
	/// </summary>
	/// <remarks>
	/// The counter is to see how many controllers are currently executing
	/// the provided command.  This is because, if the command raised by the 
	/// controller is issued by the device on its own, then the command would be
	/// overwritten instead of appended to the controllers executing the command.
	/// </remarks>
	class ExecutingCommandDictionary : Dictionary<CommandType, ControllerExecutingCommand> {
		/// <summary>
		/// Removes the provided controller from the list of controllers executing the provided command
		/// </summary>
		/// <param name="cmdType">Command controller is no longer executing</param>
		/// <param name="conrtoller">Controller that is no longer executing the command</param>
		public void RemoveControllerForCommand(CommandType cmdType, DeviceControllerBase conrtoller) {
			ControllerExecutingCommand inst = null;

			// The model's entry is dropped whatever its counter holds; the counter is not
			// decremented. The command's entry stays even when no controllers remain, and a null
			// controller throws.
			if(this.TryGetValue(cmdType, out inst) && inst.Controllers.ContainsKey(conrtoller.SelectedModel)) {
				inst.Controllers.Remove(conrtoller.SelectedModel);
				// inst refers to the stored object, so the removal already changed it; this writes
				// the same instance back.
				this[cmdType] = inst;
			}
		}

		/// <summary>
		/// Removes all controller results for the provided command
		/// </summary>
		/// <param name="cmdType">Command for which to remove controller results for all controllers</param>
		public void RemoveAllControllerResultsForCommand(CommandType cmdType) {
			ControllerExecutingCommand inst = null;
			
			if(this.TryGetValue(cmdType, out inst)) {
				// Only results are cleared; controllers still registered for the command are left
				// as they are.
				inst.Results.Clear();
				this[cmdType] = inst;
			}
		}

		/// <summary>
		/// Removes a specific controller's command result
		/// </summary>
		/// <param name="cmdType">Command for which to remove a particular controller's result</param>
		/// <param name="model">Device for which to remove its result</param>
		public void RemoveControllerResults(CommandType cmdType, SupportedModel model) {
			ControllerExecutingCommand inst = null;

			// An unknown command or model does nothing.
			if(this.TryGetValue(cmdType, out inst) && inst.Results.ContainsKey(model)) {
				inst.Results.Remove(model);
				this[cmdType] = inst;
			}
		}

		/// <summary>
		/// Verifies if there are still any controllers waiting for the provided command to be executed
		/// </summary>
		/// <param name="cmdType">Command it is being verified against.</param>
		/// <returns>True if there are still controllers executing the provided command type.</returns>
		public bool HasControllersExecutingCommand(CommandType cmdType) {
			bool hasControllers = false;
			ControllerExecutingCommand inst = null;

			if(this.TryGetValue(cmdType, out inst)) {
				// An unknown command and one whose controllers were all removed both report false.
				hasControllers = inst.Controllers.Count > 0;
			}

			return hasControllers;
		}
	}

	/// <summary>
	/// Holds the data to see which controllers are pending execution of the
	/// associated command and the execution result
	/// </summary>
	class ControllerExecutingCommand {
		/// <summary>
		/// Controllers that are executing the associated command.  Counter is used
		/// to see whether the command is being executed by more than one controller.
		/// </summary>
		public Dictionary<SupportedModel, int> Controllers { get; private set; }

		/// <summary>
		/// Command execution result for the controllers
		/// </summary>
		public Dictionary<SupportedModel, CommandExecutedEventArgs> Results { get; set; }

		/// <summary>
		/// Initializes an instance of the object.
		/// </summary>
		/// <param name="controllers">Controllers that are waiting a reply for the associated command.</param>
		public ControllerExecutingCommand(Dictionary<SupportedModel, int> controllers) {
			// The caller's dictionary is stored by reference, so later changes the caller makes to
			// it show up here.
			this.Controllers = controllers;
			this.Results = new Dictionary<SupportedModel, CommandExecutedEventArgs>();
		}
	}
}
