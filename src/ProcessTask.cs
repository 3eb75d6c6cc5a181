/*
 * Represents one selectable unit of processing work, aimed at a definition, at all notes or at a
 * site. Name uses the same label as ToString.
 */
namespace NoteCaddy.Business
{
    using System;
    using RennoRio.Business;

    public class ProcessTask
    {
        public ReadDescription Definition { get; set; }

        public ProcessTaskTypes TaskType { get; set; }

        public Boolean IsSelected { get; set; }

        public Sites Site { get; set; }

        public Boolean IsManualToClient { get; set; }
        public Boolean IsClientToManul { get; set; }
        public Boolean IsCaddyToClient { get; set; }

        public String Directory { get; set; }

        public String Name
        {
            get
            {
                return ToString();
            }
        }

        /// <summary>
        /// Site defaults to Sites.None. The direction flags and Directory are not set here and keep
        /// their defaults until assigned.
        /// </summary>
        public ProcessTask(ReadDescription definition, ProcessTaskTypes taskType, Boolean isSelected, 
            Sites site = Sites.None)
        {
                this.Definition = definition;
                this.TaskType = taskType;
                this.IsSelected = isSelected;
                this.Site = site;
            
        }

        public override string ToString()
        {
            // A definition takes priority, so an UpdateGroupings task with a definition is
            // labelled by its name instead of "for all notes".
            if (Definition != null)
            {
                return TaskType.ToString() + " for definition " + Definition.Name;
            }
            else if (TaskType == ProcessTaskTypes.UpdateGroupings)
            {
                return TaskType.ToString() + " for all notes";
            }
            else
            {
                // With the constructor's default site this prints "for None".
                return TaskType.ToString() + " for " + Site;
            }
        }
    }
    
}
