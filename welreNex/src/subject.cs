  /*
   * A collection of subjects, each owning an observable list of channels, with lookups by id and
   * an add that keeps subject ids unique.
   */
  using System.Linq;
  using System.Collections.ObjectModel;

namespace welreNex
{
    public class SubjectObservableCollection : ObservableCollection<Subject>
    {
        public Subject FindSubject(int subjectId)
        {
            // Returns the first subject with a matching id, or null if there is none.
            return this.FirstOrDefault(subject => subject.Id == subjectId);
        }

        public Channel FindChannel(int channelId)
        {
            // Searches every subject's channels in collection order and returns null when no
            // channel id matches.
            return
                this.SelectMany(subject => subject.Channels).FirstOrDefault(channel => channel.Id == channelId);
        }

        public Subject SafeAddSubject(string name, int id)
        {
          // If a subject with this id already exists, it is returned unchanged and the given name
          // is ignored.
          Subject existing = this.FirstOrDefault(s => s.Id == id);

          if(existing == null)
          {
            existing = new Subject(name, id);
            this.Add(existing);
          }

          return existing;
        }
    }

    public class Subject
    {
        public Subject(string name, int id)
        {
            this.Name = name;
            this.Id = id;
            this.Channels = new ObservableCollection<Channel>();
        }

        public string Name { get; private set; }

        public int Id { get; private set; }

        public ObservableCollection<Channel> Channels { get; set; } 
     }
}
