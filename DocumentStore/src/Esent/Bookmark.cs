/*
 * Wraps an ESENT record bookmark as a value type whose equality and hash code compare byte
 * contents, so bookmarks from different lookups can be matched in hash sets and LINQ filters.
 */
using System;

namespace CaltaBex.Esent {
    internal struct Bookmark {
        public Bookmark(byte[] bookmarkData, int bookmarkLength) : this() {
            if (bookmarkData == null) throw new ArgumentNullException("bookmarkData");
            // Only the first bookmarkLength bytes are copied into a new array, so later changes to
            // the caller's buffer do not affect this bookmark.
            BookmarkData = new byte[bookmarkLength];
            Array.Copy(bookmarkData, BookmarkData, bookmarkLength);
        }

        internal byte[] BookmarkData { get; private set; }
        internal int BookmarkLength { get { return BookmarkData.Length; } }

        public override int GetHashCode() {
            unchecked {
                // Mixes each byte in order; for bytes {1, 2}: 17*397 ^ 1 = 6748, then 6748*397 ^ 2
                // = 2678958.
                var hashCode = 17;
                for (int i = 0; i < BookmarkLength; )
                    hashCode = (hashCode * 397) ^ BookmarkData[i++];
                return hashCode;
            }
        }

        public bool Equals(Bookmark other) {
            if (BookmarkLength != other.BookmarkLength)
                return false;

            for (int i = 0; i < BookmarkLength; i++)
            {
                if (BookmarkData[i] != other.BookmarkData[i])
                    return false;
            }
            return true;
        }

        public override bool Equals(object obj) {
            if (obj == null)
                return false;
            return obj is Bookmark && Equals((Bookmark)obj);
        }


        public static Bookmark Empty = new Bookmark(new byte[0], 0);

        public bool IsEmpty {
            get { return Equals(Empty); }
        }
    }
}
