using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent {
  /// <summary>
  /// The record is passed by ref so the action can change it in place.
  /// </summary>
  delegate void UpdateAction<T>(ref T argument);

  // UpdateCursor - it's a values cursor (ICursor<T, T>) as well; add Update, Insert, Delete operations
  interface IUpdateCursor<T> : ICursor<T, T> {
    //Updating current row
    Bookmark Update(T record);
    /// <summary>
    /// Each update returns the bookmark of the row it wrote.
    /// </summary>
    Bookmark Update(UpdateAction<T> action);
    //Updating same table (but potentially, another index), positioned on the record onother cursor corresponds to
    //  Useful for updating records in the loop based on another index
    Bookmark UpdateWhereCurrentOf<TAny>(ICursor<T, TAny> cursor, T record);
    /// <summary>
    /// The other cursor can walk a different index over the same table; the row it is on gets
    /// updated.
    /// </summary>
    Bookmark UpdateWhereCurrentOf<TAny>(ICursor<T, TAny> cursor, UpdateAction<T> update);
    //Insert
    Bookmark Insert(T record);
    //Deletes
    void Delete();
    /// <summary>
    /// Removes the row the other cursor is positioned on.
    /// </summary>
    void DeleteWhereCurrentOf(ICursor<T,T> cursor);
  }
}
