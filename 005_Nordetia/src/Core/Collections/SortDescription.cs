using System;
using System.ComponentModel;


namespace Nordetia.Core.Collections {
    /// <summary>
    /// <para>Stores the name of a property being sorted and the direction that it is being sorted.</para>
    /// </summary>
    public class SortDescription
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SortDescription()
        {
            // Ascending is the default when no direction is given.
            Direction = ListSortDirection.Ascending;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public SortDescription(string propertyName) : this()
        {
            PropertyName = propertyName;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SortDescription(string propertyName, ListSortDirection direction) : this(propertyName)
    	{
        	// Runs after the chained constructors, so the direction passed here replaces the
        	// Ascending default.
        	Direction = direction;
    	}

        /// <summary>
	    /// The ListSortDirection to perform this sort operation. Specify Ascending to sort from
	    /// smallest to largest, Descending to sort from largest to smallest.
        /// </summary>
		public ListSortDirection Direction { get; set; }

        /// <summary>
        /// <para>The name of the property being sorted.</para>
        /// </summary>
        public string PropertyName { get; set; }
        
        /// <summary>
        /// A value provider.
        /// </summary>
        public Func<object, IComparable> PropertyValueProvider {get; set; }        
    }
}
