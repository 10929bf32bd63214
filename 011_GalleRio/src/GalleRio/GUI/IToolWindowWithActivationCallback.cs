/*
 * Declares an activation request event whose reason type is generic, so each window chooses its
 * own.
 */
using System;

namespace GalleRio.GUI
{
	public interface IToolWindowWithActivationCallback<ActivationReasonEnum>
	{
		event Action<ActivationReasonEnum> ActivateRequested;
	}
}
