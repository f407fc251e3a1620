/*
 * Keeps an ordered list of Script steps numbered from 1, a tag-to-step lookup, fourteen state
 * names, a port string and notes, and saves and loads them through ISerializable under a version
 * number. The insert, duplicate and delete methods adjust the stepnum of later steps so each
 * number stays its position plus one, and they set dirty. sym is filled only by index and is not
 * saved, so it matches the tags as of the last index call. Both constructors set the static thedoc
 * to the new instance.
 */
using System;
using System.Data;
using System.Collections;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace GPSEQ
{
    [Serializable]
	public class Document : ISerializable
    {

        public string comport;
        public string notes;
        // start of document routines
        public ArrayList steps;
        /// <summary>
        /// Maps each non-empty tag to its 1-based step number.
        /// </summary>
        public Hashtable sym;

        public static Document thedoc;
        public bool dirty;
        public string[] statenames;

        public int currentstate;
        public string scriptvalue;
        public uint ivalue;


        public string statename(int state)
        {
            // Only states 0 to 13 have names, so statename(14) gives "{unknown}".
            if(state>=14) return "{unknown}";
            if(statenames[(state)]==null||statenames[(state)]=="") return ("{blank}");
            return (statenames[(state)]);
        }

        public string currentstatename()
        {
            if(currentstate==0) return "{none}";
            // For example, currentstate 6 has bits 1 and 2 set, so the loop below names state 1.
            if(currentstate>=(1<<14)) return "{unknown}";
            // currentstate is read as a bit mask and the lowest set bit picks the name.
            for(int i=0;i<14;i++) if((currentstate&(1<<i))!=0) return statename(i);
            return "{unknown}";
        }

        public int version=baseversion;

        public Document()
		{
            comport = "";
            notes = "";

            statenames = new string[14];
            steps=new ArrayList();
            sym=new Hashtable();
            // A new document starts with one step, numbered 1 and tagged "Start".
            Script s=new Script();
            s.stepnum=1;
            s.tag="Start";
            s.text="First step automatically placed";
            s.enabled=true;
            steps.Add(s);
            thedoc=this;
		}


        /// <summary>
        /// Empty tags are skipped. On the first duplicate it stops and returns false, leaving sym
        /// holding only the earlier tags; for example, tags "A", "", "A" store A as 1 and then fail
        /// on the third step.
        /// </summary>
        public bool index()
        {
            sym.Clear();
            for(int i=0;i<steps.Count;i++)
            {
                Script st=(Script)steps[i];
                if(st.tag!="")
                {
                    try {
                        sym.Add(st.tag, i+1);
                    }
                    catch(System.ArgumentException)
                    {
                        MessageBox.Show("Duplicate tag: "+st.tag);
                        return false; // dupes!
                    }
                }
            }

            return(true);
        }

        public Script getStep(uint n)
        {
            // n is 1-based, so getStep(1) reads steps[0]; n of 0 gives index -1, which the
            // ArrayList rejects with an exception.
            return ((Script)steps[((int)n)-1]);
        }

        public uint Count()
        {
            return((uint)steps.Count);
        }

        public void setStep(uint n, Script s)
        {
            steps[((int)n)-1]=s;
        }

        public void delStep(uint n)
        {
            // n becomes the 0-based index of the removed step and then starts the loop. Deleting
            // step 2 of 4 removes index 1, and former steps 3 and 4 drop to 2 and 3.
            steps.RemoveAt((int)(--n));
            for(;n<steps.Count;n++)
            {
                Script st=(Script)steps[((int)n)];
                st.stepnum-=1;
            }
            dirty=true;
        }

        public void insStep(uint n) // insert new before step
        {
            // The new step goes in at index n with number n+1. In three steps, insStep(2) turns
            // old step 3 into 4, and the new step becomes 3.
            uint wasn=n;
            // The steps from the insertion point on move down one.
            for(;n<=steps.Count-1;n++)
            {
                Script t=(Script)steps[((int)n)];
                t.stepnum+=1;
            }
            Script s=new Script();
            s.stepnum=wasn+1;
            s.tag="";
            s.text="Inserted step";
            steps.Insert((int) wasn, s);
            dirty=true;
        }

        public void dupStep(uint n)
        {
            // The loop starts at index n, so step n itself is not renumbered. The copy taken below
            // therefore still carries number n, and adding one makes it n+1, placed directly after
            // its source.
            int did=(int)n; // the step to copy
            for(;n<=steps.Count-1;n++)
            {
                Script t=(Script)steps[((int)n)];
                t.stepnum+=1;
            }
            Script s=((Script)steps[did-1]).DeepCopy();
            s.stepnum+=1;
            steps.Insert((int)did, s);
            dirty=true;
        }

        /// <summary>
        /// Renumbers every step from its position, without setting dirty.
        /// </summary>
        public void resequence()
        {
            for(int i=0;i<steps.Count;i++)
            {
                Script t=(Script)steps[i];
                t.stepnum=(uint)(i+1);
            }
        }


        // below here are the serialisation routines for reading and writing the document
        public static int baseversion=7;
        public static int[] loops=new int[3];
        

		public Document(SerializationInfo info, StreamingContext ctxt)
		{
            thedoc=this; // for reference

            statenames = new string[14];
            version=info.GetInt32("version");
            // A newer file is refused after the message, leaving comport, notes, steps and sym
            // null.
            if(version>baseversion)
            {
                MessageBox.Show("Can't read newer file version.");
                return;
            }

            comport=(string)info.GetValue("comport", typeof(string));
            notes=(string)info.GetValue("comment", typeof(string));
            bool somename=false;
            // State names are stored from version 4 on; older files leave all fourteen null, which
            // statename shows as "{blank}".
            if(version>=4)
            {
                for(int i=0;i<14;i++)
                {
                    statenames[i]=info.GetString("statename"+i.ToString());
                    if(statenames[i]!=null&&statenames[i]!="") somename=true;
                }
                stepedit.setshowstep(somename); // special special to turn on the badge
            }

            steps=null; // in case we read it twice
            steps=(ArrayList)info.GetValue("steps", typeof(ArrayList));
            sym=new Hashtable(); // this doesn't get serialised because it's easier to reconstruct
        }

        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            // Always written at baseversion, so reloading passes the check in the reading
            // constructor; the keys must match those read there.
            version=baseversion;
            info.AddValue("version", version);
            info.AddValue("comport", comport);
            info.AddValue("comment", notes);
            for(int i=0;i<14;i++)
                info.AddValue("statename"+i.ToString(), statenames[i]);
            info.AddValue("steps", steps);
        }

    }
}
