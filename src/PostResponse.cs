/*
 * Reply to a user post: counts of accepted and rejected users, and the per-user errors. Errors
 * starts as an empty list.
 */
using System.Collections.Generic;

namespace ADImporter
{
    public class PostResponse
    {
        public int ValidUserCount { get; set; }
        public int InvalidUserCount { get; set; }
        public IList<PostError> Errors { get; set; }
        public PostResponse()
        {
            Errors = new List<PostError>();
        }
    }
}
