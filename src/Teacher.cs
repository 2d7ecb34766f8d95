/*
 * Plain record of a teacher's id, names, image path and status, with the id defaulting to -1.
 */
namespace quickBooker
{
    public class Teacher
    {
        public int teacher_id = -1;
        public string name = "";
        public string name_ja = "";
        public string image_path = "";
        public int teacher_status = 1;

        public Teacher()
        {

        }
    }


}
