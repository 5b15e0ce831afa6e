/*
 * Runs a pop-up image viewer over a mod library item's gallery. A thumbnail click copies the view
 * model's current gallery list into _galleryImages, finds the clicked image in that copy and opens
 * the overlay at its index. The previous and next buttons then move through that same copy by way
 * of _selectedImageIndex. ShowImageAt is the one place that sets the shown image, caption, button
 * states and focus. Escape or a backdrop click calls CloseImageViewer, which hides the overlay and
 * drops the image.
 */
using NovaLauncher.App.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NovaLauncher.App.Views.Pages;

/// <summary>
/// Interakcja dla strony ModLibraryItemDetailsPage.xaml
/// </summary>
public partial class ModLibraryItemDetailsPage : UserControl
{
    /// <summary>
    /// Navigation uses this list rather than the view model, so it stays as it was at the last
    /// thumbnail click.
    /// </summary>
    private IReadOnlyList<ModLibraryImageViewModel> _galleryImages = Array.Empty<ModLibraryImageViewModel>();
    private int _selectedImageIndex;

    public ModLibraryItemDetailsPage()
    {
        InitializeComponent();
    }

    private void OnGalleryImageMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ModLibraryItemDetailsViewModel viewModel ||
            sender is not FrameworkElement { DataContext: ModLibraryImageViewModel selectedImage })
        {
            return;
        }

        // The list is read again on each click so the index found next matches the current
        // gallery.
        _galleryImages = viewModel.Details.GalleryImages;
        var selectedImageIndex = FindImageIndex(selectedImage);
        if (selectedImageIndex < 0)
        {
            return;
        }

        ShowImageAt(selectedImageIndex);
        e.Handled = true;
    }

    private void OnPreviousImageClick(object sender, RoutedEventArgs e)
    {
        if (_selectedImageIndex > 0)
        {
            ShowImageAt(_selectedImageIndex - 1);
        }

        e.Handled = true;
    }

    private void OnNextImageClick(object sender, RoutedEventArgs e)
    {
        // With an empty list, Count - 1 is -1, so this never moves forward.
        if (_selectedImageIndex < _galleryImages.Count - 1)
        {
            ShowImageAt(_selectedImageIndex + 1);
        }

        e.Handled = true;
    }

    private void OnImageViewerBackdropMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        CloseImageViewer();
        e.Handled = true;
    }

    private void OnImageViewerSurfaceMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled stops it from bubbling further, so an enclosing element's
        // handler does not also get it.
        e.Handled = true;
    }

    private void OnImageViewerOverlayKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseImageViewer();
            e.Handled = true;
        }
    }

    private int FindImageIndex(ModLibraryImageViewModel image)
    {
        for (var i = 0; i < _galleryImages.Count; i++)
        {
            // A match is by the same instance or by URL ignoring case, so a separate object with
            // an equal URL still counts; with duplicates, the first one wins.
            if (ReferenceEquals(_galleryImages[i], image) ||
                string.Equals(_galleryImages[i].Url, image.Url, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    private void ShowImageAt(int index)
    {
        if (index < 0 || index >= _galleryImages.Count)
        {
            return;
        }

        _selectedImageIndex = index;
        var image = _galleryImages[index];
        // The URL must be absolute, otherwise the Uri constructor throws.
        ImageViewerImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(image.Url, UriKind.Absolute));
        ImageViewerCaption.Text = image.Caption;
        ImageViewerCaptionPanel.Visibility = string.IsNullOrWhiteSpace(image.Caption)
            ? Visibility.Collapsed
            : Visibility.Visible;
        PreviousImageButton.IsEnabled = index > 0;
        NextImageButton.IsEnabled = index < _galleryImages.Count - 1;
        ImageViewerOverlay.Visibility = Visibility.Visible;
        // The overlay takes keyboard focus so that its KeyDown handler receives Escape.
        ImageViewerOverlay.Focus();
        Keyboard.Focus(ImageViewerOverlay);
    }

    private void CloseImageViewer()
    {
        ImageViewerOverlay.Visibility = Visibility.Collapsed;
        ImageViewerImage.Source = null;
    }
}
