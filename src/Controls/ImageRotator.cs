using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Dormerio.Controls
{
	/// <summary>
	/// Shows two Image frames in PART_HostCanvas and slides the next item in every 15 seconds,
	/// wrapping from the last item to the first. Without that Canvas in the template, nothing is
	/// shown or animated.
	/// </summary>
	[TemplatePart(Name = "PART_HostCanvas", Type = typeof(Canvas))]
	[ContentProperty("ItemsSource")]
	public class ImageRotator : Control
	{
		// This static constructor is the C# equivalent of setting the DefaultStyleKeyProperty
		// value in the DependencyProperty's static constructor as described in the "Control templates
		// in code" section of http://msdn.microsoft.com/en-us/library/cc488006(VS.95).aspx.
		static ImageRotator()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageRotator), new FrameworkPropertyMetadata(typeof(ImageRotator)));
		}

		public ImageRotator()
		{
			// In design mode no Unloaded hook is added and GenerateTimer starts no timer, so the
			// designer shows a static first image.
			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				// Store a weak reference to the view that owns the listening. This must be done because
				// the view and view model are essentially shared references for the remainder of the
				// application's life. Even when the view is no longer active, the view and view model remain.
				// This can produce confusing event issues and memory leaks, so weak references need to exist when the
				// model needs to contact the view.
				WeakEventManager<ImageRotator, RoutedEventArgs>.AddHandler(this, "Unloaded", HandleUnloaded);
			}
		}

		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public static readonly DependencyProperty ItemsSourceProperty =
			DependencyProperty.Register(
				"ItemsSource", typeof(IEnumerable), typeof(ImageRotator),
				new PropertyMetadata(null, HandleItemsSourceChanged));

		private static void HandleItemsSourceChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
		{
			ImageRotator imageRotator = dependencyObject as ImageRotator;
			imageRotator?.OnItemsSourceChanged();
		}

		public double AnimationProgress
		{
			get { return (double)GetValue(AnimationProgressProperty); }
			set { SetValue(AnimationProgressProperty, value); }
		}

		public static readonly DependencyProperty AnimationProgressProperty =
			DependencyProperty.Register(
				"AnimationProgress", typeof(double), typeof(ImageRotator),
				new PropertyMetadata(0.0, HandleAnimationProgressChanged));

		private static void HandleAnimationProgressChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
		{
			ImageRotator imageRotator = dependencyObject as ImageRotator;
			imageRotator?.OnAnimationProgressChanged();
		}


		public object CurrentItem
		{
			get { return GetValue(CurrentItemProperty); }
			set { SetValue(CurrentItemProperty, value); }
		}

		public static readonly DependencyProperty CurrentItemProperty =
			DependencyProperty.Register(
				"CurrentItem", typeof(object), typeof(ImageRotator), new PropertyMetadata(null));


		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// The canvas exists only after the template is applied, so an ItemsSource set before
			// this point produced no frames and must be rebuilt here.
			OnItemsSourceChanged();
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			// Keeps both frames the size of the canvas, so the slide distance (RenderSize.Width)
			// matches the frame width.
			ResizeChildren();
		}

		private void OnItemsSourceChanged()
		{
			// Clean up the timer and active elements.
			CleanUpTimer();
			CleanUpItems();

			// Clean up the collection.
			if (itemsCollection != null)
			{
				CurrentItem = null;
				CollectionChangedEventManager.RemoveHandler(itemsCollection, HandleCollectionChanged);
				itemsCollection = null;
			}

			// Exit null.
			if (ItemsSource == null) return;

			// Create the collection as a view.
			itemsCollection = CollectionViewSource.GetDefaultView(ItemsSource);
			// GetDefaultView returns the view shared by every binding on the same source, so
			// moving its current item here also moves it for those bindings.
			itemsCollection.MoveCurrentToFirst();
			CurrentItem = itemsCollection.CurrentItem;

			// Add collection navigation handler, when the collection changes, the items window and timer must change.
			CollectionChangedEventManager.AddHandler(itemsCollection, HandleCollectionChanged);

			// Create the timer and items.
			GenerateTimer();
			GenerateItems();
		}

		private void CleanUpTimer()
		{
			if (timer != null)
			{
				timer.Stop();
				timer.Tick -= HandleTick;
				timer = null;
			}
		}

		private void GenerateTimer()
		{
			if (timer == null && !DesignerProperties.GetIsInDesignMode(this))
			{
				timer = new DispatcherTimer();
				timer.Tick += HandleTick;
				// The first transition happens one full interval after the timer starts.
				timer.Interval = TimeSpan.FromSeconds(15);

				if (CurrentItem != null)
				{
					timer.Interval = TimeSpan.FromSeconds(15);
				}

				timer.Start();
			}
		}

		private void HandleTick(object sender, EventArgs e)
		{
			int timeDefaultWait = 15;
			Canvas container = GetTemplateChild("PART_HostCanvas") as Canvas;
			if (container == null) return;

			// Get all the image in the window
			var images = container.Children.OfType<Image>().ToList();

			// Hide the current image (Hide means places image underneath other images)
			if (itemsCollection.CurrentItem != null)
			{
				// Matches a frame to the current item by comparing the bitmap's UriSource text
				// with the item's ToString, so items must render as their image URI.
				currentImage = images.FirstOrDefault(i => i.Source != null && ((BitmapImage)i.Source).UriSource.OriginalString == itemsCollection.CurrentItem.ToString());
			}

			// Falls back to the first frame when nothing matches, for example on the first tick,
			// when the hidden frame has no source yet.
			if (currentImage == null) currentImage = images.FirstOrDefault();
			if (currentImage == null) return;

			// Determine next image
			nextImage = images.FirstOrDefault(i => i != currentImage);

			//Bring current posistion in front of next image
			if (currentImage != null)
			{
				// The outgoing frame goes to z 1 and the incoming frame to z 2, so the new picture
				// slides over the old one.
				Panel.SetZIndex(currentImage, 1);
			}

			// Move to new position.
			itemsCollection.MoveCurrentToNext();

			// Change of items occurred.
			if (itemsCollection.IsCurrentAfterLast)
			{
				itemsCollection.MoveCurrentToFirst();
			}

			CurrentItem = itemsCollection.CurrentItem;

			//Reset current image position to original location 
			BeginAnimation(AnimationProgressProperty, null);
			// Removing the animation returns AnimationProgress to its local value. A leftover 1 is
			// reset so the next run starts from 0.
			if (AnimationProgress == 1) AnimationProgress = 0;

			//Move new image to inital posistion 
			if (nextImage != null)
			{
				try
				{
					string image = itemsCollection.CurrentItem.ToString();
					Panel.SetZIndex(nextImage, 2);

					// A URI that fails to load is ignored. The frame keeps its previous picture,
					// but the slide still runs.
					nextImage.Source = new BitmapImage(new Uri(image, UriKind.RelativeOrAbsolute));
					timeDefaultWait = 15;
				}
				catch (Exception)
				{

				}
			}

			//Reset next image old position 
			BeginAnimation(AnimationProgressProperty, null);
			if (AnimationProgress == 1) AnimationProgress = 0;

			//Animate next image from innitial position to final posistion
			var imageAnimation = new DoubleAnimation(1, TimeSpan.FromSeconds(0.5));
			imageAnimation.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut };
			// Each transition lasts 0.5 s with cubic ease-in-out, driven through
			// AnimationProgress.
			BeginAnimation(AnimationProgressProperty, imageAnimation);
			// timeDefaultWait is always 15 here, so every interval is 15 seconds.
			timer.Interval = new TimeSpan(0,0,timeDefaultWait);
		}



		/// <summary>
		/// Progress runs from 0 to 1. The current frame moves right from 0 to +width, and the next
		/// frame moves in from -width to 0. Example: width 400 at progress 0.25 gives current X=100
		/// and next X=-300. At 1 the current frame is hidden.
		/// </summary>
		private void OnAnimationProgressChanged()
		{
			TranslateTransform transform = null;

			// Animate the current image from initial position concrete final position.
			if (currentImage != null)
			{
				currentImage.Visibility = AnimationProgress == 1 ? Visibility.Hidden : Visibility.Visible;
				transform = currentImage.RenderTransform as TranslateTransform;
			}
			if (transform != null)
			{
				transform.X = RenderSize.Width * AnimationProgress;
			}

			// Animate the next image from initial position to concrete the final position.
			if (nextImage != null)
			{
				nextImage.Visibility = Visibility.Visible;
				transform = nextImage.RenderTransform as TranslateTransform;
			}
			if (transform != null)
			{
				transform.X = -(RenderSize.Width) + (RenderSize.Width * AnimationProgress);
			}

		}

		/// <summary>
		/// Handle user navigation through bound collection.
		/// </summary>
		private void HandleCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Any change to the collection rebuilds both frames and restarts the timer at a full
			// interval. The current position of the view is kept.
			CleanUpTimer();
			CleanUpItems();
			GenerateItems();
			GenerateTimer();
		}

		/// <summary>
		/// Generates the items to be shown on the template.
		/// </summary>
		private void GenerateItems()
		{
			CleanUpItems();

			// Exit no items or no template.
			if (itemsCollection?.CurrentItem == null) return;
			Canvas container = GetTemplateChild("PART_HostCanvas") as Canvas;
			if (container == null) return;

			// Generate image frames.
			Image image = new Image { Stretch = Stretch.Uniform, RenderTransform = new TranslateTransform(), Visibility= Visibility.Hidden };
			// The first frame starts hidden and empty. The second frame, added last, receives the
			// current item.
			container.Children.Add(image);
			image = new Image { Stretch = Stretch.Uniform, RenderTransform = new TranslateTransform() };
			container.Children.Add(image);

			// Resize both image frames to fit new container size.
			ResizeChildren();

			//Set new image 
			try
			{
				string image1 = itemsCollection.CurrentItem.ToString();
				// An item that is not a loadable URI leaves the visible frame blank, without an
				// error.
				image.Source = new BitmapImage(new Uri(image1, UriKind.RelativeOrAbsolute));
			}
			catch (Exception)
			{

			}
		}

		/// <summary>
		/// Stops animation of the current and next item.
		/// </summary>
		/// <remarks>This needs to occur prior to clearing the template children, otherwise the animation
		/// will continue to run.</remarks>
		private void CleanUpItems()
		{
			BeginAnimation(AnimationProgressProperty, null);
			currentImage = null;
			nextImage = null;

			// Clear old children.
			Canvas container = GetTemplateChild("PART_HostCanvas") as Canvas;
			if (container == null) return;

			var images = container.Children.OfType<Image>();
			foreach (var image in images)
			{
				// Drops each frame's bitmap before the frames are removed from the canvas.
				image.Source = null;
			}

			container.Children.Clear();
		}

		/// <summary>
		/// Resizes all the child frames within this template.
		/// </summary>
		private void ResizeChildren()
		{
			// Resize all child frameworks.
			Canvas container = GetTemplateChild("PART_HostCanvas") as Canvas;
			if (container == null) return;

			var children = container.Children.OfType<FrameworkElement>();
			foreach (var child in children)
			{
				// NaN or infinite sizes become 0, so frames are never given an invalid Width or
				// Height.
				child.Width = (double.IsInfinity(container.ActualWidth) || double.IsNaN(container.ActualWidth)) ? 0 : container.ActualWidth;
				child.Height = (double.IsInfinity(container.ActualHeight) || double.IsNaN(container.ActualHeight)) ? 0 : container.ActualHeight;
			}
		}

		/// <summary>
		/// Nothing in this class handles Loaded, so after this runs the rotator stays empty until
		/// ItemsSource changes or the template is applied again.
		/// </summary>
		private void HandleUnloaded(object sender, RoutedEventArgs e)
		{
			// Remove the unloaded handler (not really needed).
			WeakEventManager<ImageRotator, RoutedEventArgs>.RemoveHandler(this, "Unloaded", HandleUnloaded);

			// Remove children handler.
			if (itemsCollection != null)
			{
				CollectionChangedEventManager.RemoveHandler(itemsCollection, HandleCollectionChanged);
			}

			// Remove all timers and items (for safe disposal).
			CleanUpTimer();
			CleanUpItems();
		}

		#region Variables

		// Items collection proper.
		private ICollectionView itemsCollection;

		// Timer that informs of when to transition to the next item.
		private DispatcherTimer timer;

		// Animation image holders.
		private Image currentImage;
		private Image nextImage;

		#endregion

	}
}
