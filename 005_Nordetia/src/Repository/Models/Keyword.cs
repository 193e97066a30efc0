/*
 * Holds a keyword's text and creation date, plus its links to images through NordetiaImageKeyword
 * rows. Key returns Id for IKeyedEntity<long>.
 */
namespace Nordetia.Repository.Models
{
using System;

using System.Collections.Generic;

	public class Keyword : IKeyedEntity<long>
	{
		private long _id;

		private string _text;

		private DateTime _createDate;

		private ICollection<NordetiaImageKeyword> _nordetiaImageKeywords;

		public Keyword()
		{
			// The set starts empty, so callers can add links to a new keyword straight away. The
			// setter can still replace it, even with null.
			NordetiaImageKeywords = new HashSet<NordetiaImageKeyword>();
		}

		public long Id
		{
			get
			{
				return _id;
			}

			set
			{
				_id = value;
			}
		}

		public string Text
		{
			get
			{
				return _text;
			}

			set
			{
				_text = value;
			}
		}

		public DateTime CreateDate
		{
			get
			{
				return _createDate;
			}

			set
			{
				_createDate = value;
			}
		}

		public ICollection<NordetiaImageKeyword> NordetiaImageKeywords
		{
			get
			{
				return _nordetiaImageKeywords;
			}

			set
			{
				_nordetiaImageKeywords = value;
			}
		}

		public long Key => Id;
	}
}
