/*
 * Base class for types that tell listeners, through PropertyChanged, which property changed.
 */
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Elvatra.Common.Utility
{
	[DataContract]
	public class NotifyPropertyChangedBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Called with no argument, CallerMemberName fills in the calling member's name, so a
		/// setter raises the event for itself.
		/// </summary>
		protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
