/*
 * Bindable state for one UI control: text, command, flags, visibility, brushes and numbers. Each
 * setter stores the value and then raises PropertyChanged through MvvmLight without an equality
 * check, so assigning the same value still notifies the view.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Link.Control
{
	public class BaseControl : GalaSoft.MvvmLight.ViewModelBase
	{
		private List<string> _TextItems = new List<string>();

		private System.Collections.ObjectModel.ObservableCollection<int> _ValueItems = new System.Collections.ObjectModel.ObservableCollection<int>();

		/// <summary>
		/// Starts as a fresh object, so Object is non-null until null is assigned.
		/// </summary>
		private object _object = new object();

		/// <summary>
		/// A plain List: adding or removing items notifies nothing; only assigning a new list does.
		/// </summary>
		public List<string> TextItems
		{
			get
			{
				return _TextItems;
			}
			set
			{
				_TextItems = value;
				RaisePropertyChanged(() => TextItems);
			}
		}

		private ICommand _command;
		private string _name;

		public ICommand Command
		{
			get => _command;
			set
			{
				_command = value;
				RaisePropertyChanged(() => Command);
			}
		}

		public string Name
		{
			get => _name;
			set
			{
				_name = value;
				RaisePropertyChanged(() => Name);
			}
		}
		private string _content;

		public string Content
		{
			get => _content;
			set
			{
				_content = value;
				RaisePropertyChanged(() => Content);
			}
		}
		private bool _isEnabled;

		public bool IsEnabled
		{
			get => _isEnabled;
			set
			{
				_isEnabled = value;
				RaisePropertyChanged(() => IsEnabled);
			}
		}
		/// <summary>
		/// Item changes notify through the collection itself; this setter only covers swapping the
		/// whole collection.
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<int> ValueItems
		{
			get
			{
				return _ValueItems;
			}
			set
			{
				_ValueItems = value;
				RaisePropertyChanged(() => ValueItems);
			}
		}

		private Visibility _Visibility;

		public Visibility Visibility
		{
			get => _Visibility;
			set
			{
				_Visibility = value;
				RaisePropertyChanged(() => Visibility);
			}
		}

		public object Object
		{
			get
			{
				return _object;
			}
			set
			{
				_object = value;
				RaisePropertyChanged(() => Object);
			}
		}

		private bool _isChecked;
		public bool IsChecked
		{
			get => _isChecked;
			set
			{
				_isChecked = value;
				RaisePropertyChanged(() => IsChecked);
			}
		}

		private bool _isReadOnly;
		public bool IsReadOnly
		{
			get => _isReadOnly;
			set
			{
				_isReadOnly = value;
				RaisePropertyChanged(() => IsReadOnly);
			}
		}

		private Brush _background;
		public Brush Background
		{
			get => _background;
			set
			{
				_background = value;
				RaisePropertyChanged(() => Background);
			}
		}

		private Brush _foreground;
		public Brush Foreground
		{
			get => _foreground;
			set
			{
				_foreground = value;
				RaisePropertyChanged(() => Foreground);
			}
		}

		private int _Value;
		public int Value
		{
			get => _Value;
			set
			{
				_Value = value;
				RaisePropertyChanged(() => Value);
			}
		}

		private double _DoubleValue;
		public double DoubleValue
		{
			get => _DoubleValue;
			set
			{
				_DoubleValue = value;
				RaisePropertyChanged(() => DoubleValue);
			}
		}

		/// <summary>
		/// new BaseControl() binds here, not to the optional-parameter constructors, leaving Name
		/// and Content null and IsEnabled false.
		/// </summary>
		public BaseControl()
		{
		}

		/// <summary>
		/// new BaseControl("Start") binds here: Name and Content both become "Start", IsEnabled
		/// stays false.
		/// </summary>
		public BaseControl(string name = "")
		{
			Name = name;
			Content = name;
		}

		/// <summary>
		/// The only constructor that sets IsEnabled; new BaseControl(true) leaves Name and Content
		/// as empty strings.
		/// </summary>
		public BaseControl(bool isEnabled = true, string name = "")
		{
			Name = name;
			Content = name;
			IsEnabled = isEnabled;
		}
	}
}
