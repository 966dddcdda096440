// Stand-in for SQLiteNetExtensions' read/write extensions: fills and writes the relationship
// properties by following the [ForeignKey] columns between tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions.Extensions
{
    public static class RelationshipExtensions
    {
        public static void GetChildren<T>(this SQLiteConnection conn, T element, bool recursive = false)
        {
            var type = element.GetType();
            foreach (var p in type.GetProperties())
            {
                var rel = p.GetCustomAttribute<RelationshipAttribute>();
                if (rel == null) continue;
                var other = ElementType(p);
                object value;
                if (rel is OneToManyAttribute)
                {
                    // Only list types with a parameterless constructor can be filled here, because
                    // the list is built by Activator and cast to IList; the library also fills
                    // array-typed one-to-many properties.
                    var list = (IList)Activator.CreateInstance(p.PropertyType);
                    foreach (var c in Referencing(conn, other, type, Key(type).GetValue(element))) list.Add(c);
                    value = list;
                }
                else if (ForeignKey(type, other) is PropertyInfo fk)
                    value = fk.GetValue(element) is object id ? conn.Find(id, conn.GetMapping(other)) : null;
                else
                    value = Referencing(conn, other, type, Key(type).GetValue(element)).FirstOrDefault();
                p.SetValue(element, value);
                if (recursive && value != null && rel.CascadeOperations.HasFlag(CascadeOperation.CascadeRead))
                    foreach (var c in value as IList ?? new[] { value }) GetChildren(conn, c, true);
            }
        }

        public static List<T> GetAllWithChildren<T>(this SQLiteConnection conn, Expression<Func<T, bool>> filter = null, bool recursive = false) where T : new()
        {
            var query = conn.Table<T>();
            var list = (filter == null ? query : query.Where(filter)).ToList();
            foreach (var e in list) conn.GetChildren(e, recursive);
            return list;
        }

        // Writes the element and links its related rows to it: its own foreign keys take the keys of
        // the objects it points at; rows that point at it take its key, and rows it no longer holds
        // are unlinked. Only the foreign-key columns of the related rows are written.
        public static void UpdateWithChildren(this SQLiteConnection conn, object element)
        {
            var type = element.GetType();
            var rels = type.GetProperties().Where(p => p.IsDefined(typeof(RelationshipAttribute), true)).ToList();
            foreach (var p in rels)
                if (!(p.GetCustomAttribute<RelationshipAttribute>() is OneToManyAttribute) && ForeignKey(type, p.PropertyType) is PropertyInfo fk)
                    fk.SetValue(element, p.GetValue(element) is object o ? Key(o.GetType()).GetValue(o) : null);
            conn.Update(element);
            var key = Key(type).GetValue(element);
            foreach (var p in rels)
            {
                var other = ElementType(p);
                var fk = ForeignKey(other, type);
                if (fk == null || (!(p.GetCustomAttribute<RelationshipAttribute>() is OneToManyAttribute) && ForeignKey(type, other) != null)) continue;
                var value = p.GetValue(element);
                var children = (value as IList)?.Cast<object>().ToList() ?? (value == null ? new List<object>() : new List<object> { value });
                var map = conn.GetMapping(other);
                var keyCol = map.PK.Name;
                var fkCol = map.FindColumnWithPropertyName(fk.Name).Name;
                var ids = new List<object>();
                foreach (var c in children)
                {
                    fk.SetValue(c, key);
                    ids.Add(map.PK.GetValue(c));
                    conn.Execute($"update \"{map.TableName}\" set \"{fkCol}\" = ? where \"{keyCol}\" = ?", key, ids[ids.Count - 1]);
                }
                var args = new List<object> { key };
                args.AddRange(ids);
                conn.Execute($"update \"{map.TableName}\" set \"{fkCol}\" = null where \"{fkCol}\" = ?"
                    + (ids.Count == 0 ? "" : $" and \"{keyCol}\" not in ({string.Join(",", ids.Select(_ => "?"))})"), args.ToArray());
            }
        }

        static Type ElementType(PropertyInfo p) =>
            p.PropertyType.IsGenericType ? p.PropertyType.GetGenericArguments()[0] : p.PropertyType;

        static PropertyInfo Key(Type t) => t.GetProperties().First(p => p.IsDefined(typeof(PrimaryKeyAttribute), true));

        static PropertyInfo ForeignKey(Type owner, Type target) =>
            owner.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<ForeignKeyAttribute>()?.ForeignType == target);

        // Rows of table 'other' whose foreign key to 'type' equals key.
        static IEnumerable<object> Referencing(SQLiteConnection conn, Type other, Type type, object key)
        {
            var map = conn.GetMapping(other);
            var fk = ForeignKey(other, type);
            return conn.Query(map, $"select * from \"{map.TableName}\" where \"{map.FindColumnWithPropertyName(fk.Name).Name}\" = ?", key);
        }
    }
}
