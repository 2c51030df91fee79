@echo off
rem Stand-in for the script that stops every back end; the real one is not part of this repository.
