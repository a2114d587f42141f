using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MapSnapGPS2
{
	/// <summary>
	/// <see cref="UserControl"/> for providing a crosshair target that can be dragged around.
	/// </summary>
	public partial class Crosshairs
	{
        /// <summary>
        /// The subscriber receives the proposed translation and returns the offset to actually
        /// apply, for example clamped to the image.
        /// </summary>
        public delegate void BoundsCheck(Point requestedOffset, out Point checkedOffset);

		/// <summary>
		/// Fires when the user cancels moving the target.
		/// </summary>
		public event EventHandler TargetCancelled;
        
        /// <summary>
		/// Fires when the user accepts the target position.
		/// </summary>
		public event EventHandler TargetAccepted;
        
        /// <summary>
		/// Fires when the user deletes the target.
		/// </summary>
		public event EventHandler TargetDeleted;

		/// <summary>
		/// Fires when the target has been moved by the user.
		/// </summary>
		public event EventHandler TargetMoveCompleted;

        /// <summary>
        /// Called to constrain a proposed offset of the target.
        /// </summary>
        public event BoundsCheck BoundsChecked;

		private bool _isEdit;
		private bool _showTick;

		#region Constructors

		public Crosshairs()
		{
			InitializeComponent();
			// The fade animates the control's own Opacity, which its host reads and sets.
			System.Windows.Media.Animation.Storyboard.SetTarget(animateCrosshairsOpacity, this);
		}

		#endregion


		#region Private Methods

		private void handleMove_ManipulationDelta( object sender, ManipulationDeltaEventArgs e )
		{
			Point deltaMove = e.DeltaManipulation.Translation;
            
			// The translation is cumulative: each delta is added to the current transform offset.
			double proposedX = deltaMove.X + crosshairsTranslateTransform.X;
			double proposedY = deltaMove.Y + crosshairsTranslateTransform.Y;

            Point newRelativePosition;
            // Throws if no BoundsChecked handler is attached, so the host must subscribe before
            // the user drags.
            BoundsChecked(new Point(proposedX, proposedY), out newRelativePosition);

            crosshairsTranslateTransform.X = newRelativePosition.X;
			crosshairsTranslateTransform.Y = newRelativePosition.Y;
		}


		private void handleMove_ManipulationCompleted( object sender, ManipulationCompletedEventArgs e )
		{
			if (TargetMoveCompleted != null)
			{
				TargetMoveCompleted(this, null);
			}
		}


		private void buttonCancel_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
		{
			if (TargetCancelled != null)
			{
				TargetCancelled(this, null);
			}
		}
        
        private void buttonAccept_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
		{
			if (TargetAccepted != null)
			{
				TargetAccepted(this, null);
			}
		}

		#endregion

		#region Public Properties

		public bool IsEdit
		{
			set
			{
				_isEdit = value;
				SetButtonStates();
			}
		}

		public bool ShowTick
		{
			set
			{
				_showTick = value;
				SetButtonStates();
			}
		}

		private void SetButtonStates()
		{
			buttonDelete.Visibility = _isEdit ? Visibility.Visible : Visibility.Collapsed;
			buttonDeleteBackground.Visibility = buttonDelete.Visibility;
            
            // The edit glyph needs both flags; the tick alone gives accept, otherwise next.
            var glyph = (_showTick && _isEdit) ? "edit" :
                (_showTick ? "accept" : "next");
            // The image brush is rebuilt every time either flag is set, so each setter call
            // updates the glyph.
            var uri = new Uri("/MapSnapGPS2;component/CrosshairGlyphsDark/" + glyph + ".png", UriKind.Relative);

            buttonAccept.Fill = new ImageBrush() { ImageSource = new BitmapImage(uri) };
		}

        
        private void buttonDelete_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
		{
			if (TargetDeleted != null)
			{
				TargetDeleted(this, null);
			}
		}


		#endregion

		private void crosshairsOpacityAnimation_Completed( object sender, EventArgs e )
		{
			// Collapses only after a fade-out to zero, so a fade-in leaves the control visible and
			// hit-testable.
			if (Opacity == 0)
			{
				Visibility = Visibility.Collapsed;
			}
		}
	}
}
