using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// Wrapper of the <see cref="Rect"/> structure with notifications.
	/// </summary>
	public class ReactiveRect
	{
		#region Fields.
		/// <summary>
		/// Rect is a struct held by value. The setters change this field in place and raise events
		/// afterwards, so handlers read the new values.
		/// </summary>
		private Rect rect;
		#endregion
		#region Constructors and methods.
		/// <summary>
		/// Initializes a new instance of the <see cref="ReactiveRect"/> class.
		/// </summary>
		public ReactiveRect()
		{
			// new Rect() is a zero-size rect at the origin, not Rect.Empty. The Rect setters used
			// below throw on Rect.Empty.
			rect = new Rect();
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="ReactiveRect"/> class.
		/// </summary>
		/// <param name="rect">The rect.</param>
		public ReactiveRect(Rect rect)
		{
			this.rect = rect;
		}
		#endregion
		#region Properties.
		/// <summary>
		/// Exposes the 'rect' field.
		/// </summary>
		public Rect Rect
		{
			get
			{
				return rect;
			}
			set
			{
				// Events are raised even when the new rect equals the old one. RectChanged comes
				// first, then the per-property events.
				rect = value;
				EventHandlerHelper.RaiseEvent(RectChanged, this);

				EventHandlerHelper.RaiseEvent(XChanged, this);
				EventHandlerHelper.RaiseEvent(YChanged, this);
				EventHandlerHelper.RaiseEvent(WidthChanged, this);
				EventHandlerHelper.RaiseEvent(HeightChanged, this);
				EventHandlerHelper.RaiseEvent(RightChanged, this);
				EventHandlerHelper.RaiseEvent(BottomChanged, this);
				EventHandlerHelper.RaiseEvent(CenterXChanged, this);
				EventHandlerHelper.RaiseEvent(CenterYChanged, this);
				EventHandlerHelper.RaiseEvent(DiameterXChanged, this);
				EventHandlerHelper.RaiseEvent(DiameterYChanged, this);
			}
		}
		/// <summary>
		/// Gets an X coordinate.
		/// </summary>
		public double X
		{
			get { return rect.X; }
			set
			{
				// A no-op assignment raises no events.
				if (value != rect.X)
				{
					rect.X = value;
					EventHandlerHelper.RaiseEvent(RectChanged, this);

					EventHandlerHelper.RaiseEvent(XChanged, this);
					// Right and CenterX depend on X, so they change with it even though Width does
					// not.
					EventHandlerHelper.RaiseEvent(RightChanged, this);
					EventHandlerHelper.RaiseEvent(CenterXChanged, this);
				}
			}
		}
		/// <summary>
		/// Gets a Y coordinate.
		/// </summary>
		public double Y
		{
			get { return rect.Y; }
			set
			{
				if (value != rect.Y)
				{
					rect.Y = value;
					EventHandlerHelper.RaiseEvent(RectChanged, this);

					EventHandlerHelper.RaiseEvent(YChanged, this);
					EventHandlerHelper.RaiseEvent(BottomChanged, this);
					EventHandlerHelper.RaiseEvent(CenterYChanged, this);
				}
			}
		}
		/// <summary>
		/// Gets a left coordinate.
		/// </summary>
		public double Left
		{
			get { return X; }
			set { X = value; }
		}
		/// <summary>
		/// Gets a top coordinate.
		/// </summary>
		public double Top
		{
			get { return Y; }
			set { Y = value; }
		}
		/// <summary>
		/// Gets a right coordinate.
		/// </summary>
		public double Right
		{
			get { return rect.Right; }
			set
			{
				if (value != rect.Right)
				{
					// Left stays put and Width absorbs the change: with X at 10, setting Right to
					// 30 gives Width 20. A Right left of X makes the width negative, which Rect
					// rejects with ArgumentException.
					Width = value - rect.Left;
				}
			}
		}
		/// <summary>
		/// Gets a bottom coordinate.
		/// </summary>
		public double Bottom
		{
			get { return rect.Bottom; }
			set
			{
				if (value != rect.Bottom)
				{
					Height = value - rect.Top;
				}
			}
		}
		/// <summary>
		/// Gets a width.
		/// </summary>
		public double Width
		{
			get
			{
				return rect.Width;
			}
			set
			{
				if (value != rect.Width)
				{
					rect.Width = value;
					EventHandlerHelper.RaiseEvent(RectChanged, this);

					EventHandlerHelper.RaiseEvent(WidthChanged, this);
					EventHandlerHelper.RaiseEvent(RightChanged, this);
					EventHandlerHelper.RaiseEvent(CenterXChanged, this);
					EventHandlerHelper.RaiseEvent(DiameterXChanged, this);
				}
			}
		}
		/// <summary>
		/// Gets a height.
		/// </summary>
		public double Height
		{
			get
			{
				return rect.Height;
			}
			set
			{
				if (value != rect.Height)
				{
					rect.Height = value;
					EventHandlerHelper.RaiseEvent(RectChanged, this);

					EventHandlerHelper.RaiseEvent(HeightChanged, this);
					EventHandlerHelper.RaiseEvent(BottomChanged, this);
					EventHandlerHelper.RaiseEvent(CenterYChanged, this);
					EventHandlerHelper.RaiseEvent(DiameterYChanged, this);
				}
			}
		}
		/// <summary>
		/// Gets a centered X coordinate.
		/// </summary>
		public double CenterX
		{
			get { return X + (Width / 2); }
			// Keeps Width and moves X, so Width 20 and CenterX 50 give X 40. The events come from
			// the X setter.
			set { X = value - Width / 2; }
		}
		/// <summary>
		/// Gets a centered Y coordinate.
		/// </summary>
		public double CenterY
		{
			get { return Y + (Height / 2); }
			set { Y = value - Height / 2; }
		}
		/// <summary>
		/// Gets a horizontal diameter.
		/// </summary>
		public double DiameterX
		{
			get { return Width; }
			set
			{
				if (value != rect.Width)
				{
					// X is shifted by half the growth, using the old width, before Width is
					// written, so the centre stays fixed. With X 10 and Width 20, setting
					// DiameterX to 30 gives X 5 and the centre stays at 20.
					rect.X -= (value - rect.Width) / 2;
					rect.Width = value;
					EventHandlerHelper.RaiseEvent(RectChanged, this);

					EventHandlerHelper.RaiseEvent(XChanged, this);
					EventHandlerHelper.RaiseEvent(WidthChanged, this);
					EventHandlerHelper.RaiseEvent(RightChanged, this);
					EventHandlerHelper.RaiseEvent(DiameterXChanged, this);
				}
			}
		}
		/// <summary>
		/// Gets a vertical diameter.
		/// </summary>
		public double DiameterY
		{
			get { return Height; }
			set
			{
				if (value != rect.Height)
				{
					rect.Y -= (value - rect.Height) / 2;
					rect.Height = value;
					EventHandlerHelper.RaiseEvent(RectChanged, this);

					EventHandlerHelper.RaiseEvent(YChanged, this);
					EventHandlerHelper.RaiseEvent(HeightChanged, this);
					EventHandlerHelper.RaiseEvent(BottomChanged, this);
					EventHandlerHelper.RaiseEvent(DiameterYChanged, this);
				}
			}
		}
		#endregion
		#region Events.
		/// <summary>
		/// Occurs when 'X' is changed.
		/// </summary>
		public event EventHandler XChanged;
		/// <summary>
		/// Occurs when 'Y' is changed.
		/// </summary>
		public event EventHandler YChanged;
		/// <summary>
		/// Occurs when 'Left' is changed.
		/// </summary>
		public event EventHandler LeftChanged
		{
			// Left has no storage of its own, so subscribing to LeftChanged subscribes to
			// XChanged.
			add { XChanged += value; }
			remove { XChanged -= value; }
		}
		/// <summary>
		/// Occurs when 'Top' is changed.
		/// </summary>
		public event EventHandler TopChanged
		{
			add { YChanged += value; }
			remove { YChanged -= value; }
		}
		/// <summary>
		/// Occurs when 'Right' is changed.
		/// </summary>
		public event EventHandler RightChanged;
		/// <summary>
		/// Occurs when 'Bottom' is changed.
		/// </summary>
		public event EventHandler BottomChanged;
		/// <summary>
		/// Occurs when 'Width' is changed.
		/// </summary>
		public event EventHandler WidthChanged;
		/// <summary>
		/// Occurs when 'Height' is changed.
		/// </summary>
		public event EventHandler HeightChanged;
		/// <summary>
		/// Occurs when 'Rect' is changed.
		/// </summary>
		public event EventHandler RectChanged;
		/// <summary>
		/// Occurs when 'CenterX' is changed.
		/// </summary>
		public event EventHandler CenterXChanged;
		/// <summary>
		/// Occurs when 'CenterY' is changed.
		/// </summary>
		public event EventHandler CenterYChanged;
		/// <summary>
		/// Occurs when 'DiameterX' is changed.
		/// </summary>
		public event EventHandler DiameterXChanged;
		/// <summary>
		/// Occurs when 'DiameterY' is changed.
		/// </summary>
		public event EventHandler DiameterYChanged;
		#endregion
		#region Operators.
		/// <summary>
		/// Converts the rect's value to 'Rect' structure.
		/// </summary>
		/// <param name="value">The value.</param>
		public static implicit operator Rect(ReactiveRect value)
		{
			// Returns a copy of the struct, so changing it neither affects this instance nor
			// raises events. A null value throws NullReferenceException.
			return value.Rect;
		}
		#endregion
	}
}
