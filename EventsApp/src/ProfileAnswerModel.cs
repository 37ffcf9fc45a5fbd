/*
 * Holds one question paired with its answer as two settable strings.
 */
using System;

namespace EventsApp
{
    public class ProfileAnswerModel
    {
        public String Question { get; set; }
        public String Answer { get; set; }
    }
}
