/*
 * Holds bindable progress state for older callers: a primary and a secondary value/maximum pair of
 * type long, plus an observable log and a localized cancel label. Each setter raises
 * PropertyChanged with the property's name on every assignment, even when the value is unchanged.
 */
#region

using System;
using System.Collections.ObjectModel;
using TELTATRO.CoreKit;

#endregion

namespace TELTATRO.CloudWpfKit
{
	[Obsolete]
	public class ProgressModel : PropertyChangedBase
	{
		/// <summary>
		/// Writing these public fields directly raises no notification, so bound views miss the
		/// change.
		/// </summary>
		public long mPrimaryMaximum = 0;
		public long mPrimaryValue = 0;
		public long mSecondaryMaximum = 0;
		public long mSecondaryValue = 0;

		#region — Properties —

		public ObservableCollection<string> Log { get; } = new ObservableCollection<string>();

		public string CancelString => S.Get(59, "Cancel");

		public long PrimaryMaximum
		{
			get
			{
				return mPrimaryMaximum;
			}
			set
			{
				mPrimaryMaximum = value;
				OnPropertyChanged("PrimaryMaximum");
			}
		}

		public long PrimaryValue
		{
			get
			{
				return mPrimaryValue;
			}
			set
			{
				mPrimaryValue = value;
				OnPropertyChanged("PrimaryValue");
			}
		}

		public long SecondaryMaximum
		{
			get
			{
				return mSecondaryMaximum;
			}
			set
			{
				mSecondaryMaximum = value;
				OnPropertyChanged("SecondaryMaximum");
			}
		}

		public long SecondaryValue
		{
			get
			{
				return mSecondaryValue;
			}
			set
			{
				mSecondaryValue = value;
				OnPropertyChanged("SecondaryValue");
			}
		}

		#endregion
	}
}
