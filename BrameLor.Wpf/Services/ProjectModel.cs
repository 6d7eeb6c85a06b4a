/*
 * Holds one project's id, name, description, optional manager id, creation time and archived flag,
 * with every setter routed through SetProperty inherited from ViewModelBase. ProjectService both
 * deserializes server JSON into this type and fills one by hand after creating a project. Name and
 * Description start non-null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using BrameLor.Wpf.ViewModels;

namespace BrameLor.Wpf.Services
{
    public class ProjectModel : ViewModelBase
    {
        private Guid _id;
        private string _name = "";
        private string _description = "";
        private long? _managerId;
        private DateTime _createdAt;
        private bool _isArchived;

        public Guid Id 
        { 
            get => _id; 
            set => SetProperty(ref _id, value); 
        }

        public string Name 
        { 
            get => _name; 
            set => SetProperty(ref _name, value); 
        }

        public string Description 
        { 
            get => _description; 
            set => SetProperty(ref _description, value); 
        }

        public long? ManagerId 
        { 
            get => _managerId; 
            set => SetProperty(ref _managerId, value); 
        }

        public DateTime CreatedAt 
        { 
            get => _createdAt; 
            set => SetProperty(ref _createdAt, value); 
        }

        public bool IsArchived 
        { 
            get => _isArchived; 
            set => SetProperty(ref _isArchived, value); 
        }
    }
}
