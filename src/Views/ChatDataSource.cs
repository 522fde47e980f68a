using AppKit;
using Foundation;
using System.Collections.Generic;
using RendaNor.ViewModels;

namespace RendaNor.Views
{
    /// <summary>
    /// Single-section source backed by Data. Callers must reload the collection after changing
    /// Data.
    /// </summary>
    public class ChatDataSource : NSCollectionViewDataSource
    {
        public List<ChatViewModel> Data { get; set; } = new List<ChatViewModel>();

        /// <summary>
        /// Initializes a new instance of the <see cref="T:RendaNor.Views.ChatDataSource"/> class.
        /// </summary>
        /// <param name="controller">The parent view controller.</param>
        public ChatDataSource(ViewController controller, NSCollectionView parent)
        {
            // Sets itself as the view's data source as soon as it is constructed.
            parent.DataSource = this;
            Controller = controller;
        }

        /// <summary>
        /// Gets the controller.
        /// </summary>
        /// <value>The controller.</value>
        public ViewController Controller { get; }

        /// <summary>
        /// Gets or sets the collection view reference.
        /// </summary>
        /// <value>The ns collection view.</value>
        public NSCollectionView ParentCollectionView { get; set; }

        /// <summary>
        /// Gets the number of sections in the collection view.
        /// </summary>
        /// <returns>The number of sections.</returns>
        /// <param name="collectionView">The collection view requesting this information.</param>
        public override nint GetNumberOfSections(NSCollectionView collectionView)
        {
            return 1;
        }

        /// <summary>
        /// Asks for the item to be displayed at the specified index path.
        /// </summary>
        /// <returns>The configured collection view item instance.</returns>
        /// <param name="collectionView">The collection view requesting this information.</param>
        /// <param name="indexPath">The index identifying the item.</param>
        public override NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath)
        {
            
            // "ChatCell" must match the identifier registered in ConfigureCollectionView. The cast
            // gives null for any other item class.
            var item = collectionView.MakeItem("ChatCell", indexPath) as ChatItemController;
            // indexPath.Item indexes Data directly because there is only one section.
            item.Chat = Data[(int)indexPath.Item];
            return item;
        }

        /// <summary>
        /// Gets the count of items for a specific section of the collection view.
        /// </summary>
        /// <returns>The number of items.</returns>
        /// <param name="collectionView">The collection view requesting this information.</param>
        /// <param name="section">The index identifying a section in collectionView.</param>
        public override nint GetNumberofItems(NSCollectionView collectionView, nint section)
        {
            // Every section reports the full count, which holds only while there is a single
            // section.
            return Data.Count;
        }
    }
}
