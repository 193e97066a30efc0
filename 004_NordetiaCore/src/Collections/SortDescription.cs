using System;
using System.ComponentModel;
using System.Linq;

namespace Nordetia.Core.Collections
{
    /// <summary>
    /// Declared in this namespace, so within it ListSortDirection means this type rather than the
    /// one from the imported System.ComponentModel, which has the same names and values.
    /// </summary>
    public enum ListSortDirection
    {
        /// <summary>Sorts items from the lowest value to the highest value. For example, 
        /// this direction causes a string collection to be sorted from A to Z.</summary>
        Ascending = 0,
        /// <summary>Sorts items from the highest value to the lowest value. For example, 
        /// this direction causes a string collection to be sorted from Z to A</summary>
        Descending = 1,
    }

    /// <summary>
    /// Specifies whether a collection is sorted in ascending or descending order.
    /// </summary>
    public class SortDescription
    {
        /// <summary>
        /// Initializes a new instance of the SortDescription class with a default sort direction of ascending. 
        /// </summary>
        public SortDescription()
        {
            // Ascending is also the enum's zero value. The other constructors chain here, so every
            // instance starts ascending.
            Direction = ListSortDirection.Ascending;
        }

        /// <summary>
        /// Initializes a new instance of the SortDescription class with the given sort property and a default sort direction of ascending. 
        /// </summary>
        /// <param name="propertyName">The name of the property that is used to sort a collection. </param>
        public SortDescription(string propertyName) : this()
        {
            // Not validated, so a null or empty name is stored as given.
            PropertyName = propertyName;
        }

        /// <summary>
        /// Initializes a new instance of the SortDescription structure with the given sort property and ListSortDirection.
        /// </summary>
        /// <param name="propertyName">The name of the property that is used to sort a collection. </param>
        /// <param name="direction">The ListSortDirection that specifies whether a collection is sorted by using the Ascending or Descending ListSortDirection.</param>
        public SortDescription(string propertyName, ListSortDirection direction) : this(propertyName)
        {
            Direction = direction;
        }

        /// <summary>
        /// Gets or sets a value that specifies the sort direction that is used to sort a collection. 
        /// </summary>
        public ListSortDirection Direction
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets a value that names the property by which a collection is sorted. 
        /// </summary>
        public string PropertyName
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets a function that extracts the property value from a container object at sort time.
        /// </summary>
        public Func<object, IComparable> PropertyValueProvider
        {
            // No constructor sets this property, so it stays null until it is assigned.
            get; set;
        }
    }
}
