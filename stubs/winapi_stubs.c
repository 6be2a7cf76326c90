/* Stand-in, off Windows only, for the two Windows calls the patcher makes: kernel32's AttachConsole
   and user32's NotifyWinEvent. Under Mono the program's output already goes to the terminal it was
   started from, and there is no screen-reader event hook to notify. */
int AttachConsole(int process_id) { return 1; }

void NotifyWinEvent(unsigned int event, void *hwnd, int object_id, int child_id) { }
