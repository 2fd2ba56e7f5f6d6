/*
 * Holds a category's id and name as CategoryManager loads them from Database.
 */
namespace RenviRio
{
    public class ProductCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
