/*
 * Holds the signed-in user's account details. The constructor starts LoadUser, which first fills
 * the current MyUser from the stored app settings. It then replaces that object with the web
 * service's user when a result comes back.
 */
using BrideZa.Models;
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;

namespace BrideZa.ViewModels.ModalViewModels.AccountManagementViewModels
{
    public class MyAccountViewModel : BaseViewModel, IQueryAttributable
    {
        MyUser _myUser = new MyUser();
        public MyUser myUser
        {
            get => _myUser;
            set => SetProperty(ref _myUser, value);
        }

        public string SubscriptionRenewalDate = "";

        public string SubscriptionType = "";

        public MyAccountViewModel()
        {

            LoadUser();
        }

        public async void ApplyQueryAttributes(IDictionary<string, string> query)
        {


        }

        async void LoadUser()
        {

            myUser.Vessel = App.AppSettings.VesselName;
            myUser.UserName = App.AppSettings.Username;
            myUser.Email = App.AppSettings.Email;



            var result = await App.AccountWebService.GetUser();

            if (result != null)
            {
                this.myUser = result.User;
            }
            

        }

        /// <summary>
        /// This overload, which takes object values, is the one IQueryAttributable calls; like the
        /// string overload, it does nothing.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {

        }
    }
}
